/*
 * Drives the oblaro-mcp tool as a child process run through dotnet, in two ways. With --probe it
 * prints one status line and sets an exit code. Otherwise it runs as a stdio MCP server that the
 * test connects to with McpClient. The server side is the example host process. Host.StartAsync
 * gives it a fresh temporary home with settings and a transcript, passes its pipe name through
 * OBLARO_MCP_PIPE, and returns only after the host reports it is listening. Disposal closes the
 * host's input, waits or kills it, and deletes its home. A unique pipe name per host or probe
 * keeps tests from reaching each other's servers.
 */
using System.Diagnostics;
using System.IO;
using ModelContextProtocol.Client;
using ModelContextProtocol.Protocol;
using OblaRo.Properties;

namespace OblaRo.Tests.Mcp;

/// <summary>
/// oblaro-mcp run as its own process against the README's example host, which serves the app's
/// "oblaro-mcp" pipe from the core, each test on a pipe of its own.
/// </summary>
public class OblaRoToolsMcpTests
{
    /// <summary>
    /// When DOTNET_HOST_PATH is set it names the dotnet executable; otherwise "dotnet" is looked up
    /// on the PATH.
    /// </summary>
    static readonly string Dotnet = Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet";

    /// <summary>
    /// Format "N" gives 32 hex digits with no hyphens, and the first 12 are kept, e.g.
    /// "oblaro-test-3f2a9c01b7de".
    /// </summary>
    static string NewPipeName() => "oblaro-test-" + Guid.NewGuid().ToString("N")[..12];

    /// <summary>
    /// Runs the tool's assembly with --probe and returns its exit code and everything it printed.
    /// </summary>
    static async Task<(int ExitCode, string Output)> ProbeAsync(string pipeName)
    {
        var start = new ProcessStartInfo(Dotnet) { RedirectStandardOutput = true };
        foreach (var argument in new[] { typeof(OblaRo.Tools.Mcp.Program).Assembly.Location, "--probe", "--pipe", pipeName })
            start.ArgumentList.Add(argument);
        using var process = Process.Start(start)!;
        // Standard output is read to the end before waiting for exit, so a full output pipe cannot
        // block the child while the test waits for it.
        var output = await process.StandardOutput.ReadToEndAsync();
        await process.WaitForExitAsync();
        return (process.ExitCode, output);
    }

    /// <summary>
    /// The transport starts the same assembly without --probe and speaks MCP over its standard
    /// input and output; callers dispose the client, which ends that process.
    /// </summary>
    static Task<McpClient> ConnectAsync(string pipeName) => McpClient.CreateAsync(new StdioClientTransport(new StdioClientTransportOptions
    {
        Name = "oblaro-mcp",
        Command = Dotnet,
        Arguments = [typeof(OblaRo.Tools.Mcp.Program).Assembly.Location, "--pipe", pipeName],
    }));

    /// <summary>
    /// Only text blocks are kept, joined with newlines; other content kinds are dropped.
    /// </summary>
    static string TextOf(CallToolResult result) => string.Join("\n", result.Content.OfType<TextContentBlock>().Select(b => b.Text));

    /// <summary>
    /// The example host with a transcript made into its case, its settings (their feature flags turn the MCP server on)
    /// in a folder of its own, serving until its input ends.
    /// </summary>
    sealed class Host : IAsyncDisposable
    {
        readonly Process _process;
        readonly DirectoryInfo _home;

        /// <summary>
        /// Property initializers run before the constructor body, so the pipe name is set before it
        /// is put into the host's environment.
        /// </summary>
        public string PipeName { get; } = NewPipeName();
        public List<string> Output { get; } = [];

        /// <summary>
        /// Private: hosts are made only by StartAsync, after their settings and transcript files
        /// exist.
        /// </summary>
        Host(DirectoryInfo home, string consent)
        {
            _home = home;
            var start = new ProcessStartInfo(Dotnet) { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
            foreach (var argument in new[] { typeof(OblaRo.Examples.McpHost.Program).Assembly.Location,
                         "--consent", consent, "--case", "Smith v. Jones", "--folder", home.FullName, Path.Combine(home.FullName, "Smith.txt") })
                start.ArgumentList.Add(argument);
            // Points the host's configuration home at the temporary folder, under which StartAsync
            // writes the settings file.
            start.Environment["XDG_CONFIG_HOME"] = home.FullName;
            start.Environment["OBLARO_MCP_PIPE"] = PipeName;
            _process = Process.Start(start)!;
        }

        public static async Task<Host> StartAsync(string consent = "yes")
        {
            var home = Directory.CreateTempSubdirectory("oblaro-host-");
            // The settings folder is named for the edition the example starts.
            var settings = Path.Combine(home.FullName, Resources.Path_StorageFolderPath, new OblaRo.Sku.SkuInfo().AppName, Resources.Path_SettingsFilename);
            Directory.CreateDirectory(Path.GetDirectoryName(settings)!);
            // The feature flags are space-separated; both Extensions and Extensions.Mcp are
            // listed.
            await File.WriteAllTextAsync(settings, "<OblaRoSettings><FeatureFlags>Extensions Extensions.Mcp</FeatureFlags></OblaRoSettings>");
            // The transcript uses "page:line Q./A." lines; CaseToolsReadTheExampleCase expects
            // them back as "1:01 Q ...".
            await File.WriteAllTextAsync(Path.Combine(home.FullName, "Smith.txt"),
                "1:1   Q.  Where were you on the night of May 4th?\n1:2   A.  At home.\n1:3   Q.  Alone?\n");
            var host = new Host(home, consent);
            // A ReadLineAsync that is still waiting after 60 seconds throws
            // OperationCanceledException, failing the test instead of hanging it.
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(60));
            // Null marks the end of output, meaning the host exited before listening, which falls
            // through to the error below.
            while (await host._process.StandardOutput.ReadLineAsync(timeout.Token) is { } line)
            {
                host.Output.Add(line);
                if (line.StartsWith("Listening on pipe"))
                    return host;
            }
            // Standard error is read before disposal, so the failure message carries both the
            // collected output and the errors.
            var error = await host._process.StandardError.ReadToEndAsync();
            await host.DisposeAsync();
            throw new InvalidOperationException("The example host ended: " + string.Join("\n", host.Output) + error);
        }

        public async ValueTask DisposeAsync()
        {
            // Closing standard input is what makes the host stop serving.
            _process.StandardInput.Close();
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
            try { await _process.WaitForExitAsync(timeout.Token); }
            catch (OperationCanceledException) { _process.Kill(true); }
            _process.Dispose();
            // Deleting the home removes the settings and transcript written by StartAsync.
            _home.Delete(true);
        }
    }

    [Fact]
    public async Task ProbeWithNoAppReportsUnreachable()
    {
        var pipeName = NewPipeName();

        var (exitCode, output) = await ProbeAsync(pipeName);

        // No host listens on a fresh pipe name, so the probe must exit with 1.
        Assert.Equal(1, exitCode);
        Assert.Contains($"not reachable on pipe '{pipeName}'", output);
    }

    [Fact]
    public async Task ProbeReportsTheAppAndItsCase()
    {
        await using var host = await Host.StartAsync();

        var (exitCode, output) = await ProbeAsync(host.PipeName);

        Assert.Equal(0, exitCode);
        // Only the version, the API minor number and the tool count may vary; the case name comes
        // from --case.
        Assert.Matches(@"^Connected to OblaRo \S+, API 1\.\d+, case: Smith v\. Jones, \d+ tools\.$", output.Trim());
    }

    [Fact]
    public async Task CaseToolsReadTheExampleCase()
    {
        await using var host = await Host.StartAsync();
        await using var client = await ConnectAsync(host.PipeName);

        var summary = await client.CallToolAsync("case_summary");
        // Asks for the first three lines of the transcript whose id is "Smith", the file's name
        // without its extension.
        var transcript = await client.CallToolAsync("get_transcript", new Dictionary<string, object?> { ["id"] = "Smith", ["limit"] = 3 });
        var depositions = await client.CallToolAsync("list_depositions");
        var found = await client.CallToolAsync("find_records", new Dictionary<string, object?> { ["query"] = "Smith" });

        Assert.Contains("\"depositions\": 1,", TextOf(summary));
        Assert.Contains("\"deponent\": \"Smith\"", TextOf(depositions));
        // IsError may be null, so NotEqual(true) accepts both null and false.
        Assert.NotEqual(true, found.IsError);
        Assert.Contains("\"mediaType\": \"Deposition\"", TextOf(found));
        Assert.StartsWith("1:01 Q Where were you on the night of May 4th?\n1:02 A At home.\n1:03 Q Alone?\n", TextOf(transcript));
    }

    [Fact]
    public async Task EvalReturnsTheScriptsValue()
    {
        await using var host = await Host.StartAsync();
        await using var client = await ConnectAsync(host.PipeName);

        // The value of the script's last expression comes back as text: 6 * 7 gives "42".
        var result = await client.CallToolAsync("oblaro_eval", new Dictionary<string, object?> { ["code"] = "var n = 6; n * 7" });

        Assert.NotEqual(true, result.IsError);
        Assert.Equal("42", TextOf(result));
    }

    [Fact]
    public async Task ARefusedConsentIsReportedAsRefused()
    {
        // With "no" as the consent answer, tool calls must fail with a refusal message rather than
        // return data.
        await using var host = await Host.StartAsync(consent: "no");
        await using var client = await ConnectAsync(host.PipeName);

        var result = await client.CallToolAsync("case_summary");

        Assert.True(result.IsError);
        Assert.Contains("did not allow", TextOf(result));
    }
}
