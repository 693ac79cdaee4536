/*
 * Runs the program from start to end: it parses command-line flags, then either feeds the pipe
 * threads or the test value generator, and then either runs the FE-C simulation without a stick or
 * opens the ANT device and starts the chosen channel roles. After start-up, the main thread only
 * polls the running flag every 100 ms until Ctrl+C clears it. Roles and device are then released
 * in Cleanup, and the log is flushed last. Role start-up also publishes the role list, both to the
 * receiver (for later pipe connections) and to the outgoing queue.
 */
using System.Linq;
using System.Reflection;
using ErControl.AntProtocol;
using Serilog;

namespace AntInterface;

/// <summary>
/// Einstiegspunkt: betreibt den ANT+ USB-Stick mit den gewählten Rollen (Power-Broadcast,
/// FE-C, Puls) und tauscht Daten über Named Pipes mit ErControl aus.
///
/// HINWEIS: Als ANT+ Netzwerkschlüssel ist unten nur ein Platzhalter (alle Bytes 0)
/// eingetragen. Echte ANT+-Geräte nehmen Verbindungen nur mit dem offiziellen, von ANT
/// vergebenen Netzwerkschlüssel an; dieser muss dort eingetragen werden.
/// </summary>
internal class Program
{
    /// <summary>
    /// Network slot that the key is loaded into; the roles also assign their channels to network 0,
    /// so the two must stay equal.
    /// </summary>
    private const byte NetworkNumber = 0;

    // Platzhalter für den ANT+ Netzwerkschlüssel, siehe Kommentar am Anfang der Klasse.
    private static readonly byte[] AntPlusNetworkKey = { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };

    private static ANT_Managed_Library.ANT_Device? device;
    /// <summary>
    /// Used only by the power-broadcast channel; --device-id can override it.
    /// </summary>
    private static ushort DeviceNumber = 12345;
    /// <summary>
    /// Stays 0 unless --fec-device or --hr-device sets it; the value goes unchanged into the role's
    /// setChannelID, and the help text calls 0 the wildcard.
    /// </summary>
    private static ushort FecDeviceNumber;
    private static ushort HrDeviceNumber;
    /// <summary>
    /// Name of the incoming pipe; the outgoing pipe uses this name plus the suffix "Out".
    /// </summary>
    private static string PipeName = "AntInterface";

    /// <summary>
    /// Filled in the order power, FE-C, heart rate; Start and Cleanup walk it in that same order.
    /// </summary>
    private static readonly List<Roles.IAntChannelRole> roles = [];
    /// <summary>
    /// Written by the Ctrl+C handler on another thread and read by the polling loops, hence
    /// volatile.
    /// </summary>
    private static volatile bool running = true;

    private static void Main(string[] args)
    {
        // Vor allem anderen, damit auch Fehler in der Argumentverarbeitung unten geloggt werden.
        ConfigureLogging();

        // With no arguments at all, only the help is shown, so at least one flag (even just
        // --test) is needed to run.
        if (args.Length == 0 || args.Contains("--help") || args.Contains("-h") || args.Contains("-?"))
        {
            ShowHelp();
            return;
        }

        if (args.Contains("--version"))
        {
            Console.WriteLine(GetVersion());
            return;
        }

        var testMode = args.Contains("--test");
        var simulateFec = args.Contains("--simulate-fec");

        var powerBroadcast = args.Contains("--power-broadcast");
        var fec = args.Contains("--fec");
        var hr = args.Contains("--hr");
        // If no role flag is given, power broadcast is the default, so the device always gets at
        // least one role.
        if (!powerBroadcast && !fec && !hr)
        {
            powerBroadcast = true;
        }

        ParseArgs(args);

        Log.Information("{AppName} Version {Version} (Commit {Commit})", "AntInterface", GetVersion(), "8a2d3ca");

        try
        {
            // Setting Cancel keeps the process alive after Ctrl+C, so the loop can end by itself
            // and the finally blocks still run Cleanup and CloseAndFlush.
            Console.CancelKeyPress += (_, e) =>
            {
                e.Cancel = true;
                running = false;
            };

            // --simulate-fec always needs the pipes, even with --test; --test alone replaces the
            // incoming pipe with random values and starts neither pipe.
            if (simulateFec || !testMode)
            {
                ErgometerDataReceiver.Start(PipeName);
                DataOutputService.Start(PipeName + "Out");
            }
            else
            {
                TestDataGenerator.Start();
            }

            // This path returns before the inner try, so Cleanup is not called; only the outer
            // finally flushes the log.
            if (simulateFec)
            {
                SimulatedFecRole.Start();
                Log.Information("Simulationsmodus FE-C: Fake-Trainer über die Named Pipe (kein ANT-Stick). (Strg+C zum Beenden)...");
                while (running)
                {
                    Thread.Sleep(100);
                }

                return;
            }

            Log.Information("Suche ANT+ USB-Stick...");
            try
            {
                // If creating the device fails, the method returns here, and only the log flush
                // runs.
                device = new ANT_Managed_Library.ANT_Device();
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Kein ANT-Stick gefunden oder Verbindung fehlgeschlagen");
                return;
            }

            device.deviceResponse += Device_deviceResponse;

            try
            {
                Log.Information("Setze Netzwerkschlüssel...");
                if (IsZeroKey(AntPlusNetworkKey))
                {
                    Log.Warning("Es ist noch kein echter ANT+ Netzwerkschlüssel eingetragen. Echte ANT+-Geräte werden diese Verbindungen damit NICHT annehmen. Siehe Kommentar am Anfang von Program.cs.");
                }
                // The key must be set before the roles assign their channels to this network
                // number; 500 is the response timeout passed to the library.
                device.setNetworkKey(NetworkNumber, AntPlusNetworkKey, 500);

                if (powerBroadcast)
                {
                    roles.Add(new Roles.PowerBroadcastRole(device, DeviceNumber));
                }

                if (fec)
                {
                    roles.Add(new Roles.FecControlRole(device, FecDeviceNumber));
                }

                if (hr)
                {
                    roles.Add(new Roles.HrDisplayRole(device, HrDeviceNumber));
                }

                // FecControlRole.Start also points ErgometerDataReceiver.TargetPowerSink at
                // itself, so target-power lines are only forwarded from here on.
                foreach (var role in roles)
                {
                    role.Start();
                }

                // Joins the class names, e.g. power broadcast plus FE-C gives
                // "PowerBroadcastRole+FecControlRole".
                var rolesDescription = string.Join("+", roles.Select(r => r.GetType().Name));
                // Stored so that every later connection on the incoming pipe gets this "running"
                // status right after its hello. SendStatus only queues it until a client is on the
                // output pipe.
                ErgometerDataReceiver.SetRolesState(rolesDescription);
                SendStatus(rolesDescription, "running");

                if (testMode)
                {
                    Log.Information("TESTMODUS: Sende zufällige Testwerte (Strg+C zum Beenden)...");
                }
                else
                {
                    Log.Information("Kanäle offen. (Strg+C zum Beenden)...");
                }

                while (running)
                {
                    Thread.Sleep(100);
                }
            }
            finally
            {
                // Runs whether the roles start normally or throw, so channels are closed and the
                // device released on both paths.
                Cleanup();
            }
        }
        finally
        {
            // Outer finally, so buffered file log entries are written on every exit path after
            // argument handling.
            Log.CloseAndFlush();
        }
    }

    private static void SendStatus(string role, string state) =>
        DataOutputService.Send(new StatusMessage(role, state));

    private static void ConfigureLogging()
    {
        var logDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AntInterface", "logs");
        // The console shows only the message; the file adds time and level. Files roll daily, each
        // is capped at 1 GiB, and 14 files are kept.
        Log.Logger = new LoggerConfiguration()
            .MinimumLevel.Information()
            .WriteTo.Console(outputTemplate: "{Message:lj}{NewLine}{Exception}")
            .WriteTo.File(
                Path.Combine(logDirectory, "antinterface-.log"),
                outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}",
                fileSizeLimitBytes: 1024L * 1024 * 1024,
                retainedFileCountLimit: 14,
                rollingInterval: RollingInterval.Day)
            .CreateLogger();
    }

    /// <summary>
    /// Prefers the informational version and cuts it at '+', e.g. "1.2.3+meta" gives "1.2.3".
    /// Otherwise it falls back to the assembly version, and gives null if neither is set.
    /// </summary>
    private static string? GetVersion()
    {
        var version = Assembly.GetExecutingAssembly().GetName().Version;
        var semver = Assembly.GetExecutingAssembly()
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()
            ?.InformationalVersion;

        if (!string.IsNullOrEmpty(semver))
        {
            return semver.Split('+')[0];
        }

        return version?.ToString();
    }

    private static void ShowHelp()
    {
        Console.WriteLine("AntInterface - ANT+ Bridge für ErControl (Power-Broadcast, FE-C, Puls)");
        Console.WriteLine();
        Console.WriteLine("Version: " + GetVersion());
        Console.WriteLine();
        Console.WriteLine("Zweck:");
        Console.WriteLine("  AntInterface betreibt den angeschlossenen ANT+ USB-Stick mit bis zu");
        Console.WriteLine("  drei Rollen gleichzeitig (feste Kanalzuordnung 0/1/2): Power-Broadcast");
        Console.WriteLine("  (Empfänger wie eine Garmin Smartwatch sieht die Ergometerwerte als");
        Console.WriteLine("  ANT+ Leistungssensor), FE-C (empfängt/steuert einen Smart-Trainer) und");
        Console.WriteLine("  Puls (empfängt einen externen ANT+ Brustgurt). Ergometerdaten/Steuer-");
        Console.WriteLine("  befehle kommen über eine Named Pipe im JSON-Format von ErControl.");
        Console.WriteLine();
        Console.WriteLine("Voraussetzungen:");
        Console.WriteLine("  - Ein ANT+ USB-Stick ist angeschlossen (32-Bit-Treiber erforderlich).");
        Console.WriteLine("  - Es ist ein offizieller ANT+ Netzwerkschlüssel eingetragen");
        Console.WriteLine("    (siehe Kommentar am Anfang von Program.cs).");
        Console.WriteLine();
        Console.WriteLine("Verwendung:");
        Console.WriteLine("  AntInterface [Optionen]");
        Console.WriteLine();
        Console.WriteLine("Optionen:");
        Console.WriteLine("  --pipe <name>          Named-Pipe-Name für Ergometerdaten (Default: AntInterface)");
        Console.WriteLine("  --device-id <id>       ANT+ Device Number für den Power-Broadcast-Kanal");
        Console.WriteLine("                         als ushort (Default: 12345).");
        Console.WriteLine("  --power-broadcast      Kanal 0: als ANT+ Bike-Power-Sensor senden");
        Console.WriteLine("                         (Default, wenn kein Rollen-Flag angegeben ist).");
        Console.WriteLine("  --fec                  Kanal 1: als ANT+ FE-C Display einen Smart-Trainer");
        Console.WriteLine("                         empfangen und steuern.");
        Console.WriteLine("  --fec-device <id>      Feste ANT+ Device Number für die FE-C-Suche");
        Console.WriteLine("                         (Default 0 = Wildcard, pairt mit dem ersten Trainer).");
        Console.WriteLine("  --simulate-fec         FE-C-Simulation: Fake-Trainer über die Named Pipe,");
        Console.WriteLine("                         ohne ANT-Stick (für App-Tests ohne Hardware).");
        Console.WriteLine("  --hr                   Kanal 2: einen externen ANT+ Pulsbrustgurt");
        Console.WriteLine("                         (HRM, 0x78) als Display empfangen.");
        Console.WriteLine("  --hr-device <id>       Feste ANT+ Device Number für die Puls-Suche");
        Console.WriteLine("                         (Default 0 = Wildcard, pairt mit dem ersten Gurt).");
        Console.WriteLine("                         Nützlich bei mehreren Sendern im Raum.");
        Console.WriteLine("  --test                 Testmodus: sendet zufällige Testwerte (25-400 W, 60-80 rpm)");
        Console.WriteLine("  --version              Zeigt die Versionsnummer an");
        Console.WriteLine("  --help, -h, -?         Zeigt diese Hilfe an");
        Console.WriteLine();
        Console.WriteLine("Ohne Optionen wird diese Hilfe angezeigt.");
    }

    /// <summary>
    /// Each value option consumes the next argument via ++i, and the when guard skips an option
    /// that is the last argument. Unknown arguments and role flags fall through, and if an option
    /// repeats, the last one wins.
    /// </summary>
    private static void ParseArgs(string[] args)
    {
        for (int i = 0; i < args.Length; i++)
        {
            switch (args[i])
            {
                case "--pipe" when i + 1 < args.Length:
                    PipeName = args[++i];
                    break;
                case "--device-id" when i + 1 < args.Length:
                    // An unparsable value or one outside 0–65535 leaves the previous number in
                    // place and only logs a warning.
                    if (ushort.TryParse(args[++i], out var dev))
                    {
                        DeviceNumber = dev;
                    }
                    else
                    {
                        Log.Warning("Ungültige --device-id {Value}, verwende Default {DeviceNumber}", args[i], DeviceNumber);
                    }
                    break;
                case "--fec-device" when i + 1 < args.Length:
                    if (ushort.TryParse(args[++i], out var fecDev))
                    {
                        FecDeviceNumber = fecDev;
                    }
                    else
                    {
                        Log.Warning("Ungültige --fec-device {Value}, verwende Wildcard (0)", args[i]);
                    }
                    break;
                case "--hr-device" when i + 1 < args.Length:
                    if (ushort.TryParse(args[++i], out var hrDev))
                    {
                        HrDeviceNumber = hrDev;
                    }
                    else
                    {
                        Log.Warning("Ungültige --hr-device {Value}, verwende Wildcard (0)", args[i]);
                    }
                    break;
            }
        }
    }

    private static bool IsZeroKey(byte[] key) => key.All(b => b == 0);

    /// <summary>
    /// Each Stop is wrapped on its own so that one failing role does not skip the others or the
    /// device disposal.
    /// </summary>
    private static void Cleanup()
    {
        foreach (var role in roles)
        {
            try { role.Stop(); } catch { }
        }

        try
        {
            device?.Dispose();
        }
        catch { }

        Log.Information("Beendet.");
    }

    private static void Device_deviceResponse(ANT_Managed_Library.ANT_Response response)
    {
    }
}
