namespace AntInterface;

/// <summary>
/// Testmodus für AntInterface: statt Ergometerdaten über die Named Pipe zu empfangen,
/// werden zufällige Leistungs-/Trittfrequenzwerte für den PowerBroadcastRole erzeugt.
/// </summary>
internal static class TestDataGenerator
{
    private static readonly Random Random = new();

    public static void Start()
    {
        var thread = new Thread(Run) { IsBackground = true };
        thread.Start();
        Serilog.Log.Information("Testmodus aktiv: generiere zufällige Testwerte...");
    }

    private static void Run()
    {
        // Updates the values four times a second. Upper bounds are exclusive, so the power ranges
        // over 25–400 W and the cadence over 60–80 rpm.
        while (true)
        {
            ErgometerDataReceiver.SetValues(Random.Next(25, 401), Random.Next(60, 81));
            Thread.Sleep(250);
        }
    }
}
