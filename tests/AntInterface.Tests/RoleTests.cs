namespace AntInterface.Tests;

public class RoleTests
{
    [Fact]
    public async Task Simulated_trainer_follows_the_target_power()
    {
        using var program = new AntInterfaceProcess("--simulate-fec");
        using var inbound = await program.ConnectInbound();
        Assert.Equal(1, (await inbound.Next()).GetProperty("version").GetInt32());
        Assert.Equal("antinterface", (await inbound.Next()).GetProperty("role").GetString());
        var roles = await inbound.Next();
        Assert.Equal(("SimulatedFecRole", "running"), (roles.GetProperty("role").GetString(), roles.GetProperty("state").GetString()));

        inbound.Send("""{"type":"targetPower","watts":300}""");
        using var outbound = await program.ConnectOutbound();
        await outbound.WaitFor("fecTelemetry", m => m.GetProperty("power").GetInt32() is >= 295 and <= 305);
    }

    [Fact]
    public async Task Power_data_from_the_pipe_is_broadcast_on_channel_0()
    {
        using var program = new AntInterfaceProcess("--device-id", "4242");
        program.WaitForOutput(line => line.Contains("Device Number 4242"));
        using var inbound = await program.ConnectInbound();
        inbound.Send("""{"type":"powerData","power":250,"cadence":90}""");

        var first = program.WaitForPage(0, page => page[0] == 0x10 && page[3] == 90 && (page[6] | page[7] << 8) == 250);
        var next = program.WaitForPage(0, _ => true);
        Assert.Equal((byte)(first[1] + 1), next[1]);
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
            Assert.InRange(page[6] | page[7] << 8, 25, 400);
            Assert.InRange(page[3], 60, 80);
        }
    }
}
