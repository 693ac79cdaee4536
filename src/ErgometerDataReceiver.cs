using System.IO;
using System.IO.Pipes;
using System.Threading;
using ErControl.AntProtocol;
using Serilog;

namespace AntInterface;

/// <summary>
/// Stellt eine Named Pipe bereit und empfängt darüber zeilenweise <see cref="AntMessage"/>s
/// von ErControl. Leistung/Trittfrequenz werden übernommen, Ziel-Leistungsvorgaben an
/// <see cref="TargetPowerSink"/> weitergereicht.
/// </summary>
internal static class ErgometerDataReceiver
{
    public static int CurrentPower => currentPower;
    public static int CurrentCadence => currentCadence;

    /// <summary>
    /// Volatile because the pipe thread or the test generator writes these values while other
    /// threads read them.
    /// </summary>
    private static volatile int currentPower;
    private static volatile int currentCadence;
    /// <summary>
    /// Null until roles are known. Once set, every new connection receives the roles state right
    /// after the greeting.
    /// </summary>
    private static volatile string? rolesState;

    /// <summary>
    /// Empfänger für Ziel-Leistungsvorgaben von ErControl: entweder ein FE-C-Trainer
    /// (→ <see cref="Roles.FecControlRole"/>) oder der Simulationsmodus
    /// (→ <see cref="SimulatedFecRole"/>). In beiden Fällen läuft die Durchleitung über
    /// diese Klasse, damit der Empfang einer <see cref="TargetPowerMessage"/> an genau
    /// einer Stelle passiert.
    /// </summary>
    public static Action<int>? TargetPowerSink;

    public static void SetRolesState(string roles) => rolesState = roles;

    public static void Start(string pipeName)
    {
        var thread = new Thread(() => Run(pipeName)) { IsBackground = true };
        thread.Start();
    }

    /// <summary>
    /// Accepts one connection at a time and reads it to the end. Then the loop creates a new server
    /// for the next client.
    /// </summary>
    private static void Run(string pipeName)
    {
        while (true)
        {
            try
            {
                using var pipe = PipeServerFactory.Create(pipeName);
                Log.Information("Warte auf Verbindung über Named Pipe {PipeName}...", pipeName);
                pipe.WaitForConnection();
                Log.Information("Verbunden. Empfange Ergometerdaten...");

                using var reader = new StreamReader(pipe);
                using var writer = new StreamWriter(pipe) { AutoFlush = true };

                // The greeting is written before any line is read, so the client receives the
                // hello and the starting status first on every connection.
                writer.WriteLine(AntMessageSerializer.Serialize(new HelloMessage(1)));
                writer.WriteLine(AntMessageSerializer.Serialize(new StatusMessage("antinterface", "starting")));
                // Falls die Rollen schon feststehen, erfährt ErControl den Zustand direkt beim Verbindungsaufbau.
                if (rolesState is not null)
                {
                    writer.WriteLine(AntMessageSerializer.Serialize(new StatusMessage(rolesState, "running")));
                }

                try
                {
                    string? line;
                    // ReadLine returns null when the client closes the pipe, which ends this
                    // connection cleanly.
                    while ((line = reader.ReadLine()) != null)
                    {
                        ParseLine(line);
                    }

                    Log.Information("Verbindung über Named Pipe getrennt.");
                }
                catch (Exception ex)
                {
                    Log.Warning(ex, "Verbindung über Named Pipe unterbrochen");
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Fehler beim Empfang über die Named Pipe");
                // The pause applies only when creating or connecting the pipe fails. A normal
                // disconnect reconnects at once.
                Thread.Sleep(1000);
            }
        }
    }

    /// <summary>
    /// Setzt Leistung/Trittfrequenz direkt, z. B. per --test-Modus, ohne Named Pipe.
    /// </summary>
    public static void SetValues(int power, int cadence)
    {
        // Clamps to the unsigned 16-bit and 8-bit ranges. For example, -10 W becomes 0 and a
        // cadence of 300 becomes 255.
        currentPower = Math.Clamp(power, 0, ushort.MaxValue);
        currentCadence = Math.Clamp(cadence, 0, byte.MaxValue);
    }

    private static void ParseLine(string line)
    {
        // Unknown message types and anything that is neither power data nor a target are ignored.
        switch (AntMessageSerializer.Deserialize(line))
        {
            case PowerDataMessage power:
                currentPower = Math.Clamp(power.Power, 0, ushort.MaxValue);
                currentCadence = Math.Clamp(power.Cadence, 0, byte.MaxValue);
                break;
            case TargetPowerMessage target:
                // When no sink is registered, the target is dropped without a log entry.
                TargetPowerSink?.Invoke(target.Watts);
                break;
        }
    }
}
