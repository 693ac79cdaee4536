/*
 * These tests cover starting and stopping the program from the outside: help and version output,
 * bad option values, unknown pipe messages, reconnecting after a client closes, and Ctrl+C leaving
 * a daily log file behind.
 */
namespace AntInterface.Tests;

public class StartTests
{
    [Fact]
    public void Help_without_arguments_and_version()
    {
        // The program started with no arguments prints its usage and exits, so RunToEnd returns
        // before its timeout.
        Assert.Contains("Verwendung:", AntInterfaceProcess.RunToEnd());
        Assert.Equal("1.0.0", AntInterfaceProcess.RunToEnd("--version").Trim());
    }

    [Fact]
    public async Task Invalid_option_values_and_unknown_messages_are_passed_over()
    {
        // The option without a value at the end must be ignored.
        using var program = new AntInterfaceProcess("--device-id", "abc", "--hr-device");
        // A device id that does not parse is logged and replaced by the default 12345, which the
        // power channel then uses.
        program.WaitForOutput(line => line.Contains("Ungültige --device-id abc, verwende Default 12345"));
        program.WaitForOutput(line => line.Contains("Device Number 12345"));

        using (var client = await program.ConnectInbound())
        {
            // The unknown type is read as a plain AntMessage and skipped. The powerData line after
            // it shows the connection still works.
            client.Send("""{"type":"unknown","power":999}""");
            client.Send("""{"type":"powerData","power":123,"cadence":70}""");
            program.WaitForPage(0, page => page[3] == 70 && page[6] == 123);
        }

        // A closed client can reconnect once the next server waits, and is greeted again with the roles' state.
        program.WaitForOutput(line => line.StartsWith("Verbindung über Named Pipe"));
        program.WaitForOutput(line => line.StartsWith("Warte auf Verbindung über Named Pipe"));
        using var again = await program.ConnectInbound();
        Assert.Equal("hello", (await again.Next()).GetProperty("type").GetString());
        Assert.Equal("starting", (await again.Next()).GetProperty("state").GetString());
        Assert.Equal("PowerBroadcastRole", (await again.Next()).GetProperty("role").GetString());
    }

    [Fact]
    public void Ctrl_C_stops_and_the_log_file_keeps_the_key_warning()
    {
        using var program = new AntInterfaceProcess("--test");
        program.WaitForPage(0, _ => true);

        Assert.Equal(0, program.Interrupt());
        program.WaitForOutput(line => line == "Beendet.");
        // The log folder lies below XDG_DATA_HOME, which the test points at its own temporary
        // folder. Single fails if more than one log file was written.
        var log = File.ReadAllText(Directory.GetFiles(Path.Combine(program.DataHome, "AntInterface", "logs")).Single());
        Assert.Contains("[WRN] Es ist noch kein echter ANT+ Netzwerkschlüssel eingetragen", log);
        Assert.Contains("Beendet.", log);
    }
}
