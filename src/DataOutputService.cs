using System.Collections.Concurrent;
using System.IO;
using System.IO.Pipes;
using System.Threading;
using ErControl.AntProtocol;
using Serilog;

namespace AntInterface;

/// <summary>
/// Zweite Named Pipe ("&lt;pipeName&gt;Out", z. B. AntInterfaceOut): antinterface -> ErControl, also
/// genau die entgegengesetzte Richtung wie die eingehende Pipe ("&lt;pipeName&gt;"), auf der
/// <see cref="ErgometerDataReceiver"/> Ergometerdaten empfängt. Eine eigene Pipe für jede
/// Richtung (statt alles über eine Pipe zu multiplexen) macht die Zuordnung ohne zusätzliche
/// Klassifizierung eines gemischten Datenstroms eindeutig.
/// Senden ist entkoppelt: <see cref="Send"/> stellt die Nachricht in eine Queue, die ein eigener
/// Thread in die Pipe schreibt — analog zur eingehenden Seite. Solange ErControl nicht verbunden
/// ist, sammeln sich die Nachrichten in der Queue.
/// </summary>
internal static class DataOutputService
{
    private static readonly BlockingCollection<AntMessage> _outbox = new();

    /// <summary>
    /// Stellt eine Telemetrie-Nachricht in die Warteschlange.
    /// </summary>
    public static void Send(AntMessage message) => _outbox.Add(message);

    /// <summary>
    /// Starts the single writer thread, so messages leave the queue in the order in which they were
    /// added. As a background thread it does not keep the process alive at shutdown.
    /// </summary>
    public static void Start(string outputPipeName)
    {
        var thread = new Thread(() => Run(outputPipeName)) { IsBackground = true };
        thread.Start();
    }

    private static void Run(string outputPipeName)
    {
        while (true)
        {
            try
            {
                // The pipe is rebuilt on every loop pass. After a client disconnects, the next
                // pass creates a fresh server and waits for a new connection.
                using var pipe = PipeServerFactory.Create(outputPipeName);
                Log.Information("Warte auf Verbindung über Daten-Pipe {PipeName}...", outputPipeName);
                // Blocks until the client connects. Until then, Send keeps adding messages to the
                // unbounded queue and nothing removes them.
                pipe.WaitForConnection();
                Log.Information("Daten-Pipe verbunden. Sende Telemetrie...");

                using var writer = new StreamWriter(pipe) { AutoFlush = true };
                // Blocks while the queue is empty. Every message is taken out of the queue once,
                // so a message is never sent twice across reconnects.
                foreach (var message in _outbox.GetConsumingEnumerable())
                {
                    try
                    {
                        writer.WriteLine(AntMessageSerializer.Serialize(message));
                    }
                    catch (Exception ex)
                    {
                        // Verbindung weg: Nachricht verwerfen und Pipe neu aufbauen.
                        Log.Warning(ex, "Senden über die Daten-Pipe fehlgeschlagen, Verbindung wird neu aufgebaut");
                        // The message that failed has already left the queue and is lost. Later
                        // messages stay queued until the next connection.
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Fehler auf der Daten-Pipe");
            }

            // Waits between reconnect attempts so that a pipe that keeps failing does not spin the
            // CPU.
            Thread.Sleep(500);
        }
    }
}
