using ANT_Managed_Library;
using Serilog;

namespace AntInterface.Roles;

/// <summary>
/// Sendet die Ergometerwerte als ANT+ Bike-Power-Sensor (Device Type 11) auf Kanal 0, so dass
/// ein Empfänger wie eine Smartwatch sie als Leistungsmesser sieht. Kanalaufteilung am Stick:
/// Kanal 0 Power-Broadcast (diese Rolle), Kanal 1 FE-C (<see cref="FecControlRole"/>),
/// Kanal 2 Puls (<see cref="HrDisplayRole"/>). Leistung und Trittfrequenz kommen aus
/// <see cref="ErgometerDataReceiver"/> und gehen etwa viermal pro Sekunde als Standard-Power-
/// Only-Seite (Page 0x10) hinaus.
/// </summary>
internal class PowerBroadcastRole(ANT_Device device, ushort deviceNumber) : IAntChannelRole
{
    private const byte NetworkNumber = 0;
    private const ushort ChannelPeriod = 8182;
    private const byte RfFrequency = 57;
    private const byte DeviceType = 11;
    private const byte TransmissionType = 5;

    private readonly ANT_Device device = device;
    private readonly ushort deviceNumber = deviceNumber;
    private ANT_Channel? channel;
    private Timer? timer;

    private byte eventCount;
    private ushort accumulatedPower;

    public void Start()
    {
        // Channel 0 is reserved for the power broadcast. The FE-C and heart-rate roles use channels 1 and 2.
        channel = device.getChannel(0);
        Log.Information("Kanal 0 (Power): Konfiguriere als ANT+ Bike-Power-Sensor (Device Number {DeviceNumber})...", deviceNumber);
        channel.assignChannel(ANT_ReferenceLibrary.ChannelType.BASE_Master_Transmit_0x10, NetworkNumber, 500);
        channel.setChannelID(deviceNumber, false, DeviceType, TransmissionType, 500);
        channel.setChannelPeriod(ChannelPeriod, 500);
        channel.setChannelFreq(RfFrequency, 500);
        channel.openChannel(500);
        // The period of 8182/32768 s gives about four pages a second.
        timer = new Timer(_ => SendPowerPage(), null, 0, 250);
        Log.Information("Kanal 0 (Power) offen, sende Leistungsdaten...");
    }

    public void Stop()
    {
        timer?.Dispose();
        try { channel?.closeChannel(500); } catch { }
    }

    private void SendPowerPage()
    {
        int power = ErgometerDataReceiver.CurrentPower;
        eventCount++;
        // The accumulated power wraps at 65536, as the profile expects.
        accumulatedPower += (ushort)power;
        var page = new byte[]
        {
            0x10,
            eventCount,
            0xFF, // Pedal power not used.
            (byte)ErgometerDataReceiver.CurrentCadence,
            (byte)(accumulatedPower & 0xFF),
            (byte)(accumulatedPower >> 8),
            (byte)(power & 0xFF),
            (byte)(power >> 8),
        };
        channel?.sendBroadcastData(page);
    }
}
