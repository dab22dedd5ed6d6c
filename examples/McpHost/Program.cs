using Autofac;
using OblaRo.Collections;
using OblaRo.Data;
using OblaRo.IO;
using OblaRo.IO.Import;
using OblaRo.Plugins.Remote;
using OblaRo.Services;
using OblaRo.Settings;
using OblaRo.Threading;

namespace OblaRo.Examples.McpHost;

/// <summary>
/// The README's example: what OblaRo's shell does for oblaro-mcp, on a console. It builds the core
/// through the program's own registration, makes a case of the transcripts given and imports them by the
/// steps the program's commands take behind their licence gate, and starts the "oblaro-mcp" pipe server as
/// the status bar does. Answering the consent prompt (<c>--consent</c>) is its only other part.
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

        // The edition, started as the program's App starts it: it names the app and the settings folder.
        Globals.Init(new OblaRo.Sku.SkuInfo(), true);

        // The core, registered as the program registers it, with its image library and a PDF rasterizer (a case's
        // media context needs both), and what a shell supplies.
        var builder = new ContainerBuilder();
        builder.Register(new[] { typeof(ServiceRegistration), typeof(OblaRo.Media.SkiaImageToolkit), typeof(OblaRo.Media.PdfiumPdfRasterizer) }
            .Select(t => t.Assembly).ToArray().AsReadOnlyArray());
        ConsoleShell.Register(builder);
        builder.RegisterInstance(new AnsweredConsent(allow)).As<IPluginRemoteConsent>();
        await using var container = builder.Build();
        AppContainer.Current = container;

        // The user's settings, and the feature flags in them, as the app's start applies them.
        var context = container.Resolve<IOblaRoContext>();
        await context.AppSettings.Load();
        Globals.SetFeatureFlags(context.AppSettings.General.FeatureFlags);

        // The case: made and opened, and the transcripts imported into it, by the steps NewCaseCommand and
        // ImportCommand take behind their licence gate (the commands themselves refuse without a licence).
        caseName ??= transcripts.Count > 0 ? Path.GetFileNameWithoutExtension(transcripts[0]) : "Example";
        folder ??= Directory.CreateTempSubdirectory("oblaro-example-").FullName;
        var cases = container.Resolve<ICaseProvider>();
        var status = new ExecutionStatus();
        if (await cases.OpenCase(NewCase(container, caseName, folder), status) && cases.TryHold(out var held))
        {
            using (held)
            {
                var import = container.Resolve<Func<ImportSettings, ICaseContext, IImportContext>>()(
                    context.AppSettings.Import.Clone(true), held);
                if (transcripts.Count > 0)
                    await import.Import(import.CreateImports(ImportFormat.Transcripts, transcripts.ToArray().AsReadOnlyArray(), null), status);
            }
        }
        Console.WriteLine(cases.IsCaseOpen ? $"Case '{caseName}' is open in {folder}." : "No case is open.");
        foreach (var error in status.Exceptions)
            Console.WriteLine("Error: " + error.Message);

        // The pipe server, started as the status bar starts it.
        if (!Globals.CanGrantFeature_Extensions_Mcp || !Globals.HasFeature_Extensions_Mcp)
        {
            Console.WriteLine("The MCP server is off: the settings' feature flags must name Extensions and Extensions.Mcp.");
            await cases.CloseCase();
            return 1;
        }
        var server = container.Resolve<Lazy<IPluginRemoteServer>>().Value;
        server.Start();
        Console.WriteLine($"Listening on pipe '{PluginRemoteProtocol.PipeNameFromEnvironment()}'; end the input (Ctrl+D) to stop.");
        await Console.In.ReadToEndAsync();
        server.Stop();
        await cases.CloseCase();
        return 0;
    }

    /// <summary>NewCaseCommand's steps: the case database copied from the template into the case's folder and set up.</summary>
    static string NewCase(IContainer container, string caseName, string folder)
    {
        var data = container.Resolve<IDataContext>();
        var files = container.Resolve<IFileManager>();
        var template = files.PreparePath(files.Paths.CaseTemplateFile);
        CaseDatabaseSchema.EnsureCaseTemplate(template);
        var caseFolder = Path.Combine(folder, PathHelper.SanitizeFilename(caseName, '_', false));
        var caseFile = Path.Combine(caseFolder, Path.ChangeExtension(Properties.Resources.Database_FilenameWithoutExtension, ".sqlite"));
        files.EnsureFolder(caseFolder);
        File.Copy(template, caseFile);
        data.GetCaseDatabase(caseFile, data.AppSettings.Database.Clone(true)).Initialize(data);
        return caseFolder;
    }
}
