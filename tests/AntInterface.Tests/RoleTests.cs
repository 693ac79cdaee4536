namespace AntInterface.Tests;

public class RoleTests
{
    [Fact]
    public async Task Simulated_trainer_follows_the_target_power()
    {
        using var program = new AntInterfaceProcess("--simulate-fec");
        // Logged once the roles' state is known, so the greeting carries it.
        program.WaitForOutput(line => line.StartsWith("Simulation (FE-C): aktiv"));
        using var inbound = await program.ConnectInbound();
        // The greeting comes in a fixed order: hello with protocol version 1, then a status for
        // the program itself, then one status for the roles.
        Assert.Equal(1, (await inbound.Next()).GetProperty("version").GetInt32());
        Assert.Equal("antinterface", (await inbound.Next()).GetProperty("role").GetString());
        var roles = await inbound.Next();
        Assert.Equal(("SimulatedFecRole", "running"), (roles.GetProperty("role").GetString(), roles.GetProperty("state").GetString()));

        inbound.Send("""{"type":"targetPower","watts":300}""");
        using var outbound = await program.ConnectOutbound();
        // The outbound pipe is opened only after the target is sent, and WaitFor skips telemetry
        // from before the trainer reached it. The 295 to 305 W window leaves room for a simulated
        // trainer that settles near 300 W rather than exactly on it.
        await outbound.WaitFor("fecTelemetry", m => m.GetProperty("power").GetInt32() is >= 295 and <= 305);
    }

    [Fact]
    public async Task Power_data_from_the_pipe_is_broadcast_on_channel_0()
    {
        using var program = new AntInterfaceProcess("--device-id", "4242");
        program.WaitForOutput(line => line.Contains("Device Number 4242"));
        using var inbound = await program.ConnectInbound();
        inbound.Send("""{"type":"powerData","power":250,"cadence":90}""");

        // The first page that already shows the piped values is used as the base, so pages sent
        // before the powerData message arrived do not count.
        var first = program.WaitForPage(0, page => page[0] == 0x10 && page[3] == 90 && (page[6] | page[7] << 8) == 250);
        var next = program.WaitForPage(0, _ => true);
        // The event count is one byte, so a count of 255 followed by 0 still passes.
        Assert.Equal((byte)(first[1] + 1), next[1]);
        // Masking the difference to 16 bits keeps the check valid when the accumulated power wraps
        // past 65535 between the two pages. It assumes the power stays at 250 W from one page to
        // the next.
        Assert.Equal(250, ((next[4] | next[5] << 8) - (first[4] | first[5] << 8)) & 0xFFFF);

        using var outbound = await program.ConnectOutbound();
        await outbound.WaitFor("status", m => m.GetProperty("role").GetString() == "PowerBroadcastRole" && m.GetProperty("state").GetString() == "running");
    }

    [Fact]
    public void Test_mode_broadcasts_random_power()
    {
        using var program = new AntInterfaceProcess("--test");
        for (var i = 0; i < 8; i++)
        {
            var page = program.WaitForPage(0, _ => true);
            // Power is read little-endian from bytes 6 and 7 and cadence from byte 3. Eight pages
            // at about four a second cover roughly two seconds of random values.
            Assert.InRange(page[6] | page[7] << 8, 25, 400);
            Assert.InRange(page[3], 60, 80);
        }
    }

    [Fact]
    public async Task Trainer_pages_become_telemetry_and_the_target_power_goes_to_the_trainer()
    {
        using var program = new AntInterfaceProcess("--fec");
        program.WaitForOutput(line => line.StartsWith("Kanal 1 (FE-C) offen"));
        using var outbound = await program.ConnectOutbound();
        program.Broadcast("1 19 01 55 00 00 E6 00 30");
        // The elapsed time rolls over from 250 to 6 quarter seconds; bit 7 of byte 7 is the lap toggle.
        program.Broadcast("1 10 19 FA 64 8D 20 8C B0");
        program.Broadcast("1 10 19 06 6E 8D 20 8C B0");
        // The test expects one fecTelemetry per broadcast page, so the third message carries the
        // state after all three pages. Elapsed time goes from 250 to 6 quarter seconds, which
        // gives (256 - 250 + 6) / 4 = 3 seconds.
        await outbound.WaitFor("fecTelemetry");
        await outbound.WaitFor("fecTelemetry");
        var telemetry = await outbound.WaitFor("fecTelemetry");
        Assert.Equal(230, telemetry.GetProperty("power").GetInt32());
        Assert.Equal(85, telemetry.GetProperty("cadence").GetInt32());
        Assert.Equal(30.0, telemetry.GetProperty("speedKmh").GetDouble(), 1);
        Assert.Equal(140, telemetry.GetProperty("heartRate").GetInt32());
        Assert.Equal(3, telemetry.GetProperty("feState").GetInt32());
        Assert.Equal(3u, telemetry.GetProperty("elapsedSeconds").GetUInt32());
        Assert.Equal(10u, telemetry.GetProperty("distanceMeters").GetUInt32());

        using var inbound = await program.ConnectInbound();
        inbound.Send("""{"type":"targetPower","watts":200}""");
        // The target page is matched byte for byte, so any change to the page layout or the watt
        // scaling breaks this line.
        program.WaitForOutput(line => line == "ANT-Stick Kanal 1 sendet: 31 FF FF FF FF FF 20 03");
    }

    [Fact]
    public async Task Strap_pages_give_heart_rate_changes_only()
    {
        using var program = new AntInterfaceProcess("--hr");
        program.WaitForOutput(line => line.StartsWith("Kanal 2 (Puls) offen"));
        using var outbound = await program.ConnectOutbound();
        program.Broadcast("2 84 00 00 00 12 34 0A 48");
        program.Broadcast("2 04 00 00 00 13 34 0B 48");
        program.Broadcast("2 04 00 00 00 14 34 0C 00");
        // Not a heart-rate data page, so its byte 7 is no heart rate.
        program.Broadcast("2 50 FF FF 01 0F 00 64 60");
        program.Broadcast("2 84 00 00 00 15 34 0D 4B");
        // Only the first and last pages may produce messages. A repeated 72 (0x48), a page with 0
        // in byte 7, or the non-data page would otherwise show up as the second message in place
        // of 75 (0x4B).
        Assert.Equal(72, (await outbound.WaitFor("hrTelemetry")).GetProperty("heartRate").GetInt32());
        Assert.Equal(75, (await outbound.WaitFor("hrTelemetry")).GetProperty("heartRate").GetInt32());
    }

    [Fact]
    public async Task All_three_roles_run_together()
    {
        using var program = new AntInterfaceProcess("--power-broadcast", "--fec", "--hr");
        using var outbound = await program.ConnectOutbound();
        // The roles are joined with '+', and the relaxed encoder keeps that character unescaped,
        // so the name compares as plain text.
        await outbound.WaitFor("status", m => m.GetProperty("role").GetString() == "PowerBroadcastRole+FecControlRole+HrDisplayRole"
            && m.GetProperty("state").GetString() == "running");
    }
}
