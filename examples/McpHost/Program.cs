using Autofac;
using OblaRo.Collections;
using OblaRo.Commands;
using OblaRo.IO.Import;
using OblaRo.Plugins.Remote;
using OblaRo.Services;

namespace OblaRo.Examples.McpHost;

/// <summary>
/// The README's example: what OblaRo's shell does for oblaro-mcp, on a console. It builds the core
/// through the program's own registration, lets the program's commands make a case of the transcripts
/// given and import them, and starts the "oblaro-mcp" pipe server as the status bar does. Answering the
/// consent prompt (<c>--consent</c>) is its only other part.
/// </summary>
public static class Program
{
    const string Usage = "usage: McpHost [--consent yes|no] [--case NAME] [--folder DIR] TRANSCRIPT.txt...";

    public static async Task<int> Main(string[] args)
    {
        var allow = false;
        string? caseName = null, folder = null;
        var transcripts = new List<string>();
        for (var i = 0; i < args.Length; i++)
        {
            switch (args[i])
            {
                case "--consent" when i + 1 < args.Length && args[i + 1] is "yes" or "no":
                    allow = args[++i] == "yes";
                    break;
                case "--case" when i + 1 < args.Length:
                    caseName = args[++i];
                    break;
                case "--folder" when i + 1 < args.Length:
                    folder = args[++i];
                    break;
                case var path when !path.StartsWith('-'):
                    transcripts.Add(Path.GetFullPath(path));
                    break;
                default:
                    Console.Error.WriteLine(Usage);
                    return 2;
            }
        }

        // The core, registered as the program registers it, with what a shell supplies.
        var builder = new ContainerBuilder();
        builder.Register(new[] { typeof(ServiceRegistration).Assembly }.AsReadOnlyArray());
        ConsoleShell.Register(builder);
        builder.RegisterInstance(new AnsweredConsent(allow)).As<IPluginRemoteConsent>();
        await using var container = builder.Build();
        AppContainer.Current = container;

        // The user's settings, and the feature flags in them, as the app's start applies them.
        var context = container.Resolve<IOblaRoContext>();
        await context.AppSettings.Load();
        Globals.SetFeatureFlags(context.AppSettings.General.FeatureFlags);

        // The case: made and opened by the program's commands, then the transcripts imported into it.
        caseName ??= transcripts.Count > 0 ? Path.GetFileNameWithoutExtension(transcripts[0]) : "Example";
        folder ??= Directory.CreateTempSubdirectory("oblaro-example-").FullName;
        var result = await container.Resolve<INewCaseCommand>().Execute(new NewCaseCommandParameter(caseName, folder));
        if (result.IsCompleted && transcripts.Count > 0)
            result = await container.Resolve<IImportCommand>().Execute(new ImportCommandParameter
            {
                Format = ImportFormat.TranscriptsAsText,
                Paths = transcripts.ToArray().AsReadOnlyArray(),
            });
        Console.WriteLine(context.Case.IsCaseOpen
            ? $"Case '{caseName}' is open in {folder}."
            : "No case is open: OblaRo's commands did not make it"
              + (context.IsLicensed ? $" ({result.Status})." : ", as they need an active licence and this copy has none."));

        // The pipe server, started as the status bar starts it.
        if (!Globals.CanGrantFeature_Extensions_Mcp || !Globals.HasFeature_Extensions_Mcp)
        {
            Console.WriteLine("The MCP server is off: the settings' feature flags must name Extensions and Extensions.Mcp.");
            return 1;
        }
        var server = container.Resolve<Lazy<IPluginRemoteServer>>().Value;
        server.Start();
        Console.WriteLine($"Listening on pipe '{PluginRemoteProtocol.PipeNameFromEnvironment()}'; end the input (Ctrl+D) to stop.");
        await Console.In.ReadToEndAsync();
        server.Stop();
        return 0;
    }
}
