using ErControl.AntProtocol;
using Serilog;

namespace AntInterface;

/// <summary>
/// Simulationsmodus für die FE-C-Rolle: braucht keinen ANT+ USB-Stick und keinen echten
/// FE-C-Trainer. Sendet wie ein echter Trainer jede Sekunde <see cref="FecTelemetryMessage"/>s
/// über die ausgehende Named Pipe und akzeptiert Ziel-Leistung aus der eingehenden Pipe
/// (<see cref="ErgometerDataReceiver.TargetPowerSink"/>). Die Leistung liegt um den
/// angeforderten Sollwert mit ±5 W Rauschen; Trittfrequenz, Geschwindigkeit und Puls
/// schwanken um feste Werte (80 rpm, 30 km/h, 120 bpm).
/// </summary>
internal static class SimulatedFecRole
{
    private static readonly Random Random = new();
    private static volatile int simulatedPowerWatts = 150;

    public static void Start()
    {
        // Replaces any earlier sink, so targets from the pipe reach only the simulation.
        ErgometerDataReceiver.TargetPowerSink = watts =>
        {
            // For example, a request of 1500 W is simulated as 1000 W.
            simulatedPowerWatts = Math.Clamp(watts, 0, 1000);
            Log.Information("Simulation (FE-C): akzeptiert Ziel-Leistung {Watts} W", simulatedPowerWatts);
        };

        // Rollenzustand, den ErControl beim Verbindungsaufbau gemeldet bekommt.
        ErgometerDataReceiver.SetRolesState("SimulatedFecRole");

        new Thread(Run) { IsBackground = true }.Start();
        Log.Information("Simulation (FE-C): aktiv, generiere simulierte Trainer-Telemetrie...");
    }

    private static void Run()
    {
        uint totalSeconds = 0, totalDistanceMeters = 0;

        while (true)
        {
            // Random.Next(-5, 6) returns values from -5 to +5. The result is never below 0.
            int power = Math.Max(0, simulatedPowerWatts + Random.Next(-5, 6));
            int cadence = 80 + Random.Next(-5, 6);
            double speedKmh = 30.0 + Random.NextDouble() * 2.0 - 1.0;
            int heartRate = 120 + Random.Next(-3, 4);

            totalSeconds++;
            // Distance advances once per second by the speed in m/s, rounded. For example, 30 km/h
            // gives 8.33, which adds 8 m.
            totalDistanceMeters += (uint)Math.Round(speedKmh / 3.6);
            // The value 2 is passed as the FE state field.
            DataOutputService.Send(new FecTelemetryMessage(power, cadence, speedKmh, heartRate, 2, totalSeconds, totalDistanceMeters));
            Thread.Sleep(1000);
        }
    }
}
