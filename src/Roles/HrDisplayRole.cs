using ANT_Managed_Library;
using ErControl.AntProtocol;
using Serilog;

namespace AntInterface.Roles;

/// <summary>
/// Empfängt einen externen ANT+ Pulsbrustgurt (HRM, Device Type 0x78) — Kanal 2 (vgl.
/// <see cref="PowerBroadcastRole"/> für die Kanalaufteilung) und damit einen fest
/// eigenen ANT-Funkslot an diesem Stick. Pairt per Wildcard (Device Number 0) mit dem
/// ersten gefundenen HRM.
/// </summary>
internal class HrDisplayRole(ANT_Device device, ushort deviceNumber = 0) : IAntChannelRole
{
    private const byte NetworkNumber = 0;
    private const ushort ChannelPeriod = 8072;
    private const byte RfFrequency = 57;
    private const byte DeviceType = 120;

    private readonly ANT_Device device = device;
    private readonly ushort deviceNumber = deviceNumber;
    private ANT_Channel? channel;
    private int lastHeartRate = -1;
    private byte lastLoggedPage = 0xFF;

    public void Start()
    {
        // Channel 2 is reserved for heart rate. The broadcast and FE-C roles use channels 0 and 1.
        channel = device.getChannel(2);
        channel.channelResponse += Channel_channelResponse;
        Log.Information("Kanal 2 (Puls): Konfiguriere als ANT+ HRM-Empfänger (Device Number {DeviceNumber})...", deviceNumber);
        channel.assignChannel(ANT_ReferenceLibrary.ChannelType.BASE_Slave_Receive_0x00, NetworkNumber, 500);
        // A device number of 0 pairs with the first strap found. A fixed number limits pairing to
        // that strap.
        channel.setChannelID(deviceNumber, false, DeviceType, 0, 500);
        channel.setChannelPeriod(ChannelPeriod, 500);
        channel.setChannelFreq(RfFrequency, 500);
        channel.openChannel(500);
        Log.Information("Kanal 2 (Puls) offen, suche Pulsbrustgurt...");
    }

    public void Stop()
    {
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
        if (payload is null || payload.Length < 8)
        {
            return;
        }

        // A page is logged only when it differs from the previous one, which keeps a constant page
        // stream out of the log.
        if (payload[0] != lastLoggedPage)
        {
            Log.Information("Kanal 2 (Puls): Broadcast empfangen, Seite 0x{0:X2}", payload[0]);
            lastLoggedPage = payload[0];
        }

        // Data pages 0x00-0x07 carry the heart rate in byte 7. Bit 7 of byte 0 is the page-change
        // toggle. All other pages are only logged.
        if ((payload[0] & 0x7F) > 0x07)
        {
            return;
        }

        int heartRate = payload[7];
        // Values 0 and 255 are treated as no reading. Unchanged values are not sent again, so the
        // output carries only changes.
        if (heartRate == 0 || heartRate == 255 || heartRate == lastHeartRate)
        {
            return;
        }

        lastHeartRate = heartRate;
        // After an invalid reading, lastHeartRate keeps the previous valid value. A repeat of that
        // value after the gap is therefore not sent.
        DataOutputService.Send(new HrTelemetryMessage(heartRate, 0));
        Log.Verbose("Kanal 2 (Puls): Puls {Bpm} bpm empfangen", heartRate);
    }
}
