using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Text.Json.Nodes;

namespace OblaRo.Tests.Mcp;

/// <summary>oblaro-mcp run as its own process, probing a pipe.</summary>
public class OblaRoToolsMcpTests
{
    static string NewPipeName() => "oblaro-test-" + Guid.NewGuid().ToString("N")[..12];

    static async Task<(int ExitCode, string Output)> ProbeAsync(string pipeName)
    {
        var start = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
        {
            RedirectStandardOutput = true,
        };
        foreach (var argument in new[] { typeof(OblaRo.Tools.Mcp.Program).Assembly.Location, "--probe", "--pipe", pipeName })
            start.ArgumentList.Add(argument);
        using var process = Process.Start(start)!;
        var output = await process.StandardOutput.ReadToEndAsync();
        await process.WaitForExitAsync();
        return (process.ExitCode, output);
    }

    [Fact]
    public async Task ProbeWithNoAppReportsUnreachable()
    {
        var pipeName = NewPipeName();

        var (exitCode, output) = await ProbeAsync(pipeName);

        Assert.Equal(1, exitCode);
        Assert.Contains($"not reachable on pipe '{pipeName}'", output);
    }

    [Fact]
    public async Task ProbeReportsTheAppAndItsCase()
    {
        var pipeName = NewPipeName();
        await using var pipe = new NamedPipeServerStream(pipeName, PipeDirection.InOut, 1,
            PipeTransmissionMode.Byte, PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous);
        var probe = ProbeAsync(pipeName);

        // The app's side of one describe, as the wire protocol has it.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        await pipe.WaitForConnectionAsync(timeout.Token);
        using var reader = new StreamReader(pipe);
        var request = JsonNode.Parse((await reader.ReadLineAsync())!)!;
        Assert.Equal("describe", (string?)request["method"]);
        var answer = new JsonObject
        {
            ["id"] = (long)request["id"]!,
            ["result"] = new JsonObject
            {
                ["apiVersion"] = "1.2", ["appName"] = "OblaRo", ["appVersion"] = "9.1", ["instanceId"] = "a1",
                ["isCaseOpen"] = true, ["caseName"] = "Smith v. Jones",
                ["tools"] = new JsonArray(new JsonObject { ["name"] = "case_summary", ["inputSchema"] = new JsonObject { ["type"] = "object" } }),
            },
        };
        await using var writer = new StreamWriter(pipe) { AutoFlush = true };
        await writer.WriteLineAsync(answer.ToJsonString());

        var (exitCode, output) = await probe;
        Assert.Equal(0, exitCode);
        Assert.Equal("Connected to OblaRo 9.1, API 1.2, case: Smith v. Jones, 1 tools.", output.Trim());
    }
}
