// STAND-IN: replaces the ANT+ USB stick and the vendor's managed library for it on machines without
// the stick. It holds only the members that AntInterface calls. Every page sent goes to standard
// output as "ANT-Stick Kanal <n> sendet: <8 hex bytes>"; every line "<n> <8 hex bytes>" read from
// standard input arrives on channel n as a sensor's broadcast. A Windows build with a real stick
// references the vendor's library instead of this project.
using System.Globalization;

namespace ANT_Managed_Library;

public static class ANT_ReferenceLibrary
{
    public enum ChannelType : byte
    {
        BASE_Slave_Receive_0x00 = 0x00,
        BASE_Master_Transmit_0x10 = 0x10,
    }

    public enum ANTMessageID : byte
    {
        BROADCAST_DATA_0x4E = 0x4E,
    }
}

public class ANT_Exception(string message) : Exception(message);

public class ANT_Response(ANT_ReferenceLibrary.ANTMessageID messageId, byte[] payload)
{
    public ANT_ReferenceLibrary.ANTMessageID getMessageID() => messageId;

    public byte[] getDataPayload() => payload;
}

public class ANT_Channel(byte channelNumber)
{
    public event Action<ANT_Response>? channelResponse;

    public bool assignChannel(ANT_ReferenceLibrary.ChannelType channelType, byte networkNumber, uint timeout) => true;

    public bool setChannelID(ushort deviceNumber, bool pairingEnabled, byte deviceType, byte transmissionType, uint timeout) => true;

    public bool setChannelPeriod(ushort period, uint timeout) => true;

    public bool setChannelFreq(byte frequency, uint timeout) => true;

    public bool openChannel(uint timeout) => true;

    public bool closeChannel(uint timeout) => true;

    public bool sendBroadcastData(byte[] data) => Transmit(data);

    public bool sendAcknowledgedData(byte[] data, uint timeout) => Transmit(data);

    private bool Transmit(byte[] data)
    {
        Console.WriteLine($"ANT-Stick Kanal {channelNumber} sendet: {string.Join(" ", data.Select(b => b.ToString("X2")))}");
        return true;
    }

    internal void Receive(byte[] payload) =>
        channelResponse?.Invoke(new ANT_Response(ANT_ReferenceLibrary.ANTMessageID.BROADCAST_DATA_0x4E, payload));
}

public class ANT_Device : IDisposable
{
    private readonly ANT_Channel[] channels = Enumerable.Range(0, 8).Select(n => new ANT_Channel((byte)n)).ToArray();

#pragma warning disable CS0067 // the stand-in has no device-level responses to raise
    public event Action<ANT_Response>? deviceResponse;
#pragma warning restore CS0067

    public ANT_Device()
    {
        new Thread(ReadStandardInput) { IsBackground = true }.Start();
    }

    public ANT_Channel getChannel(int channelNumber) => channels[channelNumber];

    public bool setNetworkKey(byte networkNumber, byte[] networkKey, uint timeout) => true;

    public void Dispose()
    {
    }

    // Each line "<channel> <8 hex bytes>" is one broadcast received on that channel; other lines are skipped.
    private void ReadStandardInput()
    {
        string? line;
        while ((line = Console.In.ReadLine()) != null)
        {
            var parts = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            var payload = new byte[8];
            if (parts.Length == 9
                && int.TryParse(parts[0], out var channel) && channel >= 0 && channel < channels.Length
                && parts.Skip(1).Select((p, i) => byte.TryParse(p, NumberStyles.HexNumber, null, out payload[i])).All(ok => ok))
            {
                channels[channel].Receive(payload);
            }
        }
    }
}
