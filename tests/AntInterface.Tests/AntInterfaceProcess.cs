using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.IO.Pipes;
using System.Text.Json;

namespace AntInterface.Tests;

/// <summary>
/// The built program started as a user starts it, with its own pipe name and log folder. Its
/// standard input is the stand-in stick's air, its standard output what the stick sends and logs.
/// </summary>
internal sealed class AntInterfaceProcess : IDisposable
{
    public static readonly TimeSpan Timeout = TimeSpan.FromSeconds(20);

    private readonly Process process;
    private readonly BlockingCollection<string> output = new();

    public string PipeName { get; } = "AntTest" + Guid.NewGuid().ToString("N");
    public string DataHome { get; } = Directory.CreateTempSubdirectory().FullName;

    public AntInterfaceProcess(params string[] args)
    {
        process = Start(["--pipe", PipeName, .. args], DataHome);
        process.OutputDataReceived += (_, e) => { if (e.Data is not null) output.Add(e.Data); };
        process.ErrorDataReceived += (_, e) => { if (e.Data is not null) output.Add(e.Data); };
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
    }

    /// <summary>Runs the program to its end and returns all it printed.</summary>
    public static string RunToEnd(params string[] args)
    {
        var dataHome = Directory.CreateTempSubdirectory().FullName;
        using var process = Start(args, dataHome);
        var text = process.StandardOutput.ReadToEndAsync();
        Assert.True(process.WaitForExit(Timeout), "program did not end");
        Directory.Delete(dataHome, recursive: true);
        return text.Result;
    }

    private static Process Start(IEnumerable<string> args, string dataHome)
    {
        // env restores the default Ctrl+C handling, which a shell may have left ignored.
        var start = new ProcessStartInfo("env")
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        foreach (var arg in (string[])["--default-signal=INT", "dotnet", Path.Combine(AppContext.BaseDirectory, "AntInterface.dll"), .. args])
        {
            start.ArgumentList.Add(arg);
        }
        // The daily log file goes below the local application data folder, which is this on Linux.
        start.Environment["XDG_DATA_HOME"] = dataHome;
        // A killed program would leave its diagnostics sockets behind.
        start.Environment["DOTNET_EnableDiagnostics"] = "0";
        return Process.Start(start)!;
    }

    /// <summary>A line "&lt;channel&gt; &lt;8 hex bytes&gt;" that a sensor broadcasts to the stick.</summary>
    public void Broadcast(string line) => process.StandardInput.WriteLine(line);

    public string WaitForOutput(Func<string, bool> match)
    {
        var deadline = DateTime.UtcNow + Timeout;
        while (output.TryTake(out var line, Remaining(deadline)))
        {
            if (match(line))
            {
                return line;
            }
        }

        throw new TimeoutException("no matching output");
    }

    /// <summary>Waits for a page that the stick sends on the channel and returns its 8 bytes.</summary>
    public byte[] WaitForPage(int channel, Func<byte[], bool> match)
    {
        var prefix = $"ANT-Stick Kanal {channel} sendet: ";
        byte[] page = [];
        WaitForOutput(line => line.StartsWith(prefix)
            && match(page = line[prefix.Length..].Split(' ').Select(b => byte.Parse(b, NumberStyles.HexNumber)).ToArray()));
        return page;
    }

    public Task<PipeClient> ConnectInbound() => PipeClient.Connect(PipeName);

    public Task<PipeClient> ConnectOutbound() => PipeClient.Connect(PipeName + "Out");

    /// <summary>Sends Ctrl+C and waits for the program to end.</summary>
    public int Interrupt()
    {
        Process.Start("kill", ["-INT", process.Id.ToString()])!.WaitForExit();
        Assert.True(process.WaitForExit(Timeout), "program did not end");
        // Without a timeout this also waits until the last output line has been read.
        process.WaitForExit();
        return process.ExitCode;
    }

    private static TimeSpan Remaining(DateTime deadline) =>
        deadline > DateTime.UtcNow ? deadline - DateTime.UtcNow : TimeSpan.Zero;

    public void Dispose()
    {
        if (!process.HasExited)
        {
            process.Kill(entireProcessTree: true);
        }
        process.Dispose();
        Directory.Delete(DataHome, recursive: true);
        // A killed program leaves its pipes' socket files behind.
        foreach (var socket in Directory.GetFiles(Path.GetTempPath(), "CoreFxPipe_" + PipeName + "*"))
        {
            File.Delete(socket);
        }
    }
}

/// <summary>A client on one of the program's pipes, one JSON message a line.</summary>
internal sealed class PipeClient : IDisposable
{
    private readonly NamedPipeClientStream stream;
    private readonly StreamReader reader;
    private readonly StreamWriter writer;

    private PipeClient(NamedPipeClientStream stream)
    {
        this.stream = stream;
        reader = new StreamReader(stream);
        writer = new StreamWriter(stream) { AutoFlush = true };
    }

    public static async Task<PipeClient> Connect(string pipeName)
    {
        var stream = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut);
        await stream.ConnectAsync(AntInterfaceProcess.Timeout, CancellationToken.None);
        return new PipeClient(stream);
    }

    public void Send(string json) => writer.WriteLine(json);

    public async Task<JsonElement> Next(CancellationToken token = default)
    {
        using var cancel = CancellationTokenSource.CreateLinkedTokenSource(token);
        cancel.CancelAfter(AntInterfaceProcess.Timeout);
        var line = await reader.ReadLineAsync(cancel.Token) ?? throw new EndOfStreamException();
        return JsonDocument.Parse(line).RootElement;
    }

    /// <summary>Skips messages until one of the type that matches arrives.</summary>
    public async Task<JsonElement> WaitFor(string type, Func<JsonElement, bool>? match = null)
    {
        using var cancel = new CancellationTokenSource(AntInterfaceProcess.Timeout);
        while (true)
        {
            var message = await Next(cancel.Token);
            if (message.GetProperty("type").GetString() == type && (match?.Invoke(message) ?? true))
            {
                return message;
            }
        }
    }

    public void Dispose() => stream.Dispose();
}
