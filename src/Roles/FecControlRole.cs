using ANT_Managed_Library;
using ErControl.AntProtocol;
using Serilog;

namespace AntInterface.Roles;

/// <summary>
/// Empfängt und steuert einen ANT+ FE-C-Trainer auf Kanal 1 (vgl.
/// <see cref="PowerBroadcastRole"/> für die Kanalaufteilung): sucht per Device Type 17
/// (Device Number 0 = Wildcard) nach einem Trainer. Allgemeine FE-Daten (Page 0x10) und
/// Trainerdaten (Page 0x19) werden als <see cref="FecTelemetryMessage"/> über die
/// ausgehende Named Pipe gesendet; Leistungsvorgaben aus der Named Pipe kommen über
/// <see cref="ErgometerDataReceiver.TargetPowerSink"/> an und werden hier per
/// Acknowledged Message (Page 0x31) an den verbundenen Trainer weitergeleitet.
/// </summary>
internal class FecControlRole(ANT_Device device, ushort deviceNumber) : IAntChannelRole
{
    private const byte NetworkNumber = 0;
    private const ushort ChannelPeriod = 8192;
    private const byte RfFrequency = 57;
    private const byte DeviceType = 17;

    private readonly ANT_Device device = device;
    private readonly ushort deviceNumber = deviceNumber;
    private ANT_Channel? channel;

    // Page 0x10 liefert Fahrzeit und Strecke als 8-Bit-Zähler mit Überlauf; hier werden sie aufsummiert.
    private byte lastElapsedUnits;    // 1/4 s je Einheit
    private byte lastDistanceUnits;   // 1 m je Einheit
    private uint accumulatedElapsedQuarterSeconds;
    private uint accumulatedElapsedSeconds;
    private uint accumulatedDistanceMeters;
    private bool initializedAccumulators;

    private int? lastPower;
    private int? lastCadence;
    private double? lastSpeedKmh;
    private int? lastHeartRate;
    private int lastFeState;

    public void Start()
    {
        // Channel 1 is reserved for FE-C. The broadcast and heart-rate roles use channels 0 and 2.
        channel = device.getChannel(1);
        channel.channelResponse += Channel_channelResponse;
        Log.Information("Kanal 1 (FE-C): Konfiguriere als FE-C-Empfänger (Device Number {DeviceNumber})...", deviceNumber);
        channel.assignChannel(ANT_ReferenceLibrary.ChannelType.BASE_Slave_Receive_0x00, NetworkNumber, 500);
        channel.setChannelID(deviceNumber, false, DeviceType, 0, 500);
        channel.setChannelPeriod(ChannelPeriod, 500);
        channel.setChannelFreq(RfFrequency, 500);
        channel.openChannel(500);
        // The sink is set only after the channel is open, so targets are never sent to a closed
        // channel.
        ErgometerDataReceiver.TargetPowerSink = SendTargetPower;
        Log.Information("Kanal 1 (FE-C) offen, suche Trainer...");
    }

    public void Stop()
    {
        // The sink is removed before the channel is closed, so late targets are dropped instead of
        // being sent.
        ErgometerDataReceiver.TargetPowerSink = null;
        try { channel?.closeChannel(500); } catch { }
    }

    private void Channel_channelResponse(ANT_Response response)
    {
        ANT_ReferenceLibrary.ANTMessageID messageId;
        try
        {
            messageId = response.getMessageID();
        }
        catch (ANT_Exception)
        {
            return;
        }

        if (messageId != ANT_ReferenceLibrary.ANTMessageID.BROADCAST_DATA_0x4E)
        {
            return;
        }

        var payload = response.getDataPayload();
        // ANT broadcast pages are 8 bytes long. Shorter payloads are ignored so that indexing up
        // to byte 7 stays within bounds.
        if (payload is null || payload.Length < 8)
        {
            return;
        }

        switch (payload[0])
        {
            case 0x10:
                HandleGeneralFeData(payload);
                break;
            case 0x19:
                HandleSpecificTrainerData(payload);
                break;
        }
    }

    private void HandleGeneralFeData(byte[] payload)
    {
        // Byte 1 is the equipment type, which is not passed on.
        byte elapsedTimeUnits = payload[2];
        byte distanceUnits = payload[3];
        int speedField = payload[4] | (payload[5] << 8);
        int heartRateField = payload[6];
        // The FE state is bits 4-6 of byte 7. Bit 7 is the lap toggle.
        int state = (payload[7] >> 4) & 0x07;

        if (initializedAccumulators)
        {
            // Die 8-Bit-Zähler laufen bei 256 über.
            accumulatedElapsedQuarterSeconds += (uint)((elapsedTimeUnits - lastElapsedUnits + 256) & 0xFF);
            // Derived from the accumulated quarter-seconds, so remainders are not lost. For
            // example, 10 quarter-seconds give 2 s.
            accumulatedElapsedSeconds = accumulatedElapsedQuarterSeconds / 4;
            // Wraparound example: last 250, now 4 gives (4 - 250 + 256) & 0xFF = 10. A gap of 256
            // or more units between pages would be missed.
            accumulatedDistanceMeters += (uint)((distanceUnits - lastDistanceUnits + 256) & 0xFF);
        }
        else
        {
            // Erste empfangene Seite dient nur als Bezugspunkt, damit bereits aufgelaufene Zählerstände des Trainers nicht als Sprung gemeldet werden.
            accumulatedElapsedQuarterSeconds = 0;
            accumulatedElapsedSeconds = 0;
            accumulatedDistanceMeters = 0;
            initializedAccumulators = true;
        }
        lastElapsedUnits = elapsedTimeUnits;
        lastDistanceUnits = distanceUnits;

        // The field is in thousandths of m/s, and 0xFFFF means no value. For example, 8333 gives
        // 30.0 km/h.
        lastSpeedKmh = speedField == 0xFFFF ? null : speedField * 0.0036;
        // The value 255 means no heart rate, so it is passed on as null.
        lastHeartRate = heartRateField == 255 ? null : heartRateField;
        lastFeState = state;
        SendTelemetry();
    }

    private void HandleSpecificTrainerData(byte[] payload)
    {
        lastCadence = payload[2];
        // Power is 12 bits: byte 5 plus the low nibble of byte 6. The largest value is 4095 W.
        lastPower = payload[5] | ((payload[6] & 0x0F) << 8);
        SendTelemetry();
    }

    private void SendTelemetry()
    {
        // Each page sends its own fields together with the last known values from the other page.
        // Fields stay null until their page has been received.
        DataOutputService.Send(new FecTelemetryMessage(
            lastPower, lastCadence, lastSpeedKmh, lastHeartRate,
            lastFeState,
            accumulatedElapsedSeconds, accumulatedDistanceMeters));
    }

    private void SendTargetPower(int watts)
    {
        if (channel is null)
        {
            return;
        }

        // Page 0x31 (Target Power), Ziel-Leistung in 0,25-W-Einheiten.
        int quarterWatts = Math.Clamp(watts, 0, 1000) * 4;
        var message = new byte[]
        {
            0x31, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF,
            (byte)(quarterWatts & 0xFF),
            (byte)((quarterWatts >> 8) & 0xFF),
        };
        // Sent as an acknowledged message. The result is only logged and is not retried.
        var result = channel.sendAcknowledgedData(message, 500);
        Log.Information("Kanal 1 (FE-C): Ziel-Leistung {Watts} W gesendet -> {Result}", watts, result);
    }
}
