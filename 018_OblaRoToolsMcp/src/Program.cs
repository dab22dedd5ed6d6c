using System.Reflection;
using Microsoft.Extensions.Logging.Abstractions;
using ModelContextProtocol.Server;

namespace OblaRo.Tools.Mcp;

/// <summary>
/// oblaro-mcp is OblaRo's Model Context Protocol server over the stdio transport.
/// It sits on a pipe client: every tool call goes to the app on its "oblaro-mcp"
/// pipe, and the app does the work.
/// </summary>
public static class Program
{
    public const string DefaultPipeName = "oblaro-mcp";

    /// <summary>
    /// The informational version is preferred, then the assembly version, and "0.0" only if neither
    /// is present.
    /// </summary>
    public static string Version =>
        Assembly.GetExecutingAssembly().GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
        ?? Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "0.0";

    public static async Task<int> Main(string[] args)
    {
        // A process started without TMPDIR would look for the pipe in another
        // temp folder than the one OblaRo listens in.
        if (PipeFolder.EnsureTempFolderIsTheUsers() is { } fallback)
            Console.Error.WriteLine($"oblaro-mcp: started without TMPDIR; using {fallback} so the pipe is found where OblaRo listens.");

        // The pipe name: --pipe, else OBLARO_MCP_PIPE, else the default.
        var envPipe = Environment.GetEnvironmentVariable("OBLARO_MCP_PIPE");
        // A value of only whitespace counts as unset; the value from --pipe is taken as given,
        // without trimming.
        var pipeName = string.IsNullOrWhiteSpace(envPipe) ? DefaultPipeName : envPipe.Trim();

        var probeOnly = false;
        for (var i = 0; i < args.Length; i++)
        {
            // Arguments are read left to right, so a later --pipe replaces an earlier one, and
            // --version or --help exits at once even after other options.
            switch (args[i])
            {
                // A trailing --pipe with no value does not match this guard and falls to the
                // unknown-argument error.
                case "--pipe" when i + 1 < args.Length:
                    pipeName = args[++i];
                    break;
                case "--probe":
                    probeOnly = true;
                    break;
                case "--version":
                    Console.WriteLine(Version);
                    return 0;
                case "--help" or "-h" or "/?":
                    Console.WriteLine($"oblaro-mcp {Version} — OblaRo's MCP server, for MCP clients on this computer (stdio).");
                    Console.WriteLine("  --pipe <name>   the pipe to the app (default oblaro-mcp)");
                    Console.WriteLine("  --probe         report whether OblaRo is reachable, then exit");
                    return 0;
                default:
                    Console.Error.WriteLine($"oblaro-mcp: unknown argument '{args[i]}'");
                    return 2;
            }
        }

        using var cancellation = new CancellationTokenSource();
        // Cancelling the event keeps the process alive, so Ctrl+C ends the server through the
        // token instead of killing it mid-write.
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; cancellation.Cancel(); };

        var pipe = new PipeClient(pipeName);
        await using var server = new OblaRoMcpServer(pipe, Version);

        if (probeOnly)
        {
            try
            {
                var app = await server.EnsureAppAsync(cancellation.Token);
                Console.WriteLine(app is not null
                    ? $"Connected to {app.AppName} {app.AppVersion}, API {app.ApiVersion}, case: {app.CaseName ?? "(none)"}, {app.Tools.Count} tools."
                    : $"OblaRo is not reachable on pipe '{pipeName}'.");
                // Exit codes: 0 reachable, 1 unreachable or refused, 2 bad argument.
                return app is null ? 1 : 0;
            }
            catch (PipeRequestException ex)
            {
                Console.WriteLine($"OblaRo refused: {ex.Message}");
                return 1;
            }
        }

        try
        {
            await using var transport = new StdioServerTransport("oblaro");
            await server.RunAsync(transport, cancellation.Token);
            return 0;
        }
        catch (OperationCanceledException)
        {
            return 0;
        }
        catch (Exception ex)
        {
            // The MCP client reads stdout; diagnostics go to stderr only.
            Console.Error.WriteLine($"oblaro-mcp: {ex}");
            return 1;
        }
    }
}
