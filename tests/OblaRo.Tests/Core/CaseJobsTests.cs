/*
 * Tests that run the core's case jobs end to end through CoreApp: open a new case, import a
 * transcript, designate a page-line range, export it, search the case and read it from a plugin
 * script. Each test first opens and holds a case. ImportTranscript, Designate and Export are
 * shared helpers and are also called from other test classes. They must run in that order, because
 * each one needs the records the previous one saved. Dialogs are answered through
 * app.Navigation.Answer, and ImportTranscript replaces whatever answer was set there before.
 */
using System.Reflection;
using Autofac;
using Microsoft.Data.Sqlite;
using OblaRo.Collections;
using OblaRo.Data;
using OblaRo.IO.Export;
using OblaRo.IO.Import;
using OblaRo.Models;
using OblaRo.Plugins;
using OblaRo.Services;
using OblaRo.Services.UnifiedSearch;
using OblaRo.Settings;
using OblaRo.Threading;
using OblaRo.Transcripts;
using OblaRo.ViewModels;
using OblaRo.ViewModels.Designations;
using OblaRo.ViewModels.Presentation;

namespace OblaRo.Tests.Core;

/// <summary>The core's case jobs, each from the service its command hands on to behind the licence gate.</summary>
public class CaseJobsTests
{
    [Fact]
    public async Task ANewCaseOpensWithItsSchemaAtTheCurrentVersion()
    {
        using var app = new CoreApp();

        // Disposing the hold releases it, so CoreApp's Dispose can close the case.
        using var held = await app.OpenNewCase("Smith v Jones");

        Assert.True(app.Get<OblaRo.Services.ICaseProvider>().IsCaseOpen);
        Assert.Equal("Smith v Jones", held.CaseName);
        Assert.Equal(Constants.CaseDatabaseSchemaVersion, held.CaseProperties.Version);
        // The transcripts folder sits under a case folder that takes its name from the case.
        Assert.Equal(Path.Combine(app.Folder, "Smith v Jones", Constants.DefaultTranscriptsFolder), held.CasePaths.TranscriptsFolder);
    }

    [Fact]
    public async Task ACaseThatAnotherSessionHoldsForAMomentAsItOpensStillOpens()
    {
        // The other session holds the case from just before the first read of its changes until
        // four seconds later, well past the connection's own one-second wait.
        string? caseFile = null;
        using var app = new CoreApp(shell => shell.RegisterType<CaseActivityLogger>().As<ICaseActivityLogger>().OnActivated(activated =>
        {
            if (Interlocked.Exchange(ref caseFile, null) is not { } file)
                return;
            // Pooling=False makes Dispose really close the file, so the exclusive lock is released
            // after the delay.
            var other = new SqliteConnection($"Data Source={file};Pooling=False");
            other.Open();
            using (var begin = other.CreateCommand())
            {
                begin.CommandText = "BEGIN EXCLUSIVE";
                begin.ExecuteNonQuery();
            }
            // The connection is deliberately left open past the hook, and a background delay
            // disposes it four seconds later.
            _ = Task.Delay(4000).ContinueWith(_ => other.Dispose());
        }));
        caseFile = Path.Combine(app.Folder, "Smith v Jones", "oc_dbase.sqlite");

        using var held = await app.OpenNewCase("Smith v Jones");

        Assert.True(held.IsOpen);
    }

    [Fact]
    public async Task ACaseWhoseCloseTheUserDeclinedWhilePresentingClosesOnTheNextClose()
    {
        // The presentation's thread, with no screen to draw on.
        var (app, navigation) = ViewActionJobsTests.App(shell =>
        {
            // The presentation's dispatcher, its canvas renderer (every call absent) and an empty
            // presentation host, so StartPresenting can run with no display.
            shell.RegisterType<ViewerAndLinkJobsTests.ShellPresentationThread>().As<IPresentationDispatcher>().SingleInstance();
            shell.Register(_ => DispatchProxy.Create(typeof(Drawing.ICanvasRenderer), typeof(Examples.McpHost.ConsoleShell.Absent))).As<Drawing.ICanvasRenderer>().ExternallyOwned();
            shell.Register(_ => DispatchProxy.Create(typeof(Presentation.Composition.IPresentationHost), typeof(PresentationToolbarJobsTests.EmptyHost)))
                .As<Presentation.Composition.IPresentationHost>().ExternallyOwned();
        });
        // The tuple can't be a using declaration, so this discard disposes the app at the end of
        // the test.
        using var _ = app;
        // Another part of the program holds the case while the user closes it during a presentation and answers Cancel to
        // "stop presenting and close the case?"; then the presentation stops, the hold ends, and the user closes it again.
        var held = await app.OpenNewCase("Smith v Jones");
        var cases = app.Get<ICaseProvider>();
        var presentation = app.Get<IPresentationContext>();
        await presentation.StartPresenting();
        // Message boxes get Cancel; any other dialog gets null, so it falls through to
        // ShellNavigation's other handling.
        navigation.Answer = dialog => dialog is IMessageBoxViewModel ? DialogResult.Cancel : null;

        // The declined prompt makes CloseCase return false and leaves the case open.
        Assert.False(await cases.CloseCase());
        Assert.True(held.IsOpen);
        await presentation.StopPresenting();
        // Ending the hold after the presentation stops lets the second CloseCase succeed.
        held.Dispose();

        Assert.True(await cases.CloseCase());
        Assert.False(held.IsOpen);
    }

    [Fact]
    public async Task ATextTranscriptImportsAsADepositionWithItsPageLineText()
    {
        using var app = new CoreApp();
        using var held = await app.OpenNewCase("Smith v Jones");

        var (depo, lines) = await ImportTranscript(app, held);

        Assert.Contains("Doe", depo.Transcript!.Deponent);
        Assert.Equal((7, 1), (lines[0].Page, lines[0].Line));
        Assert.Equal(25, lines.Count);
        Assert.Contains("Question 25 about the contract?", lines[^1].Text);
    }

    [Fact]
    public async Task ADesignationOnAPageLineRangeIsStoredAndExportsAsText()
    {
        using var app = new CoreApp();
        using var held = await app.OpenNewCase("Smith v Jones");
        var (depo, lines) = await ImportTranscript(app, held);

        var script = await Designate(app, held, depo, lines, new PageLine(7, 3), new PageLine(7, 5));
        var designation = Assert.Single(await held.Repository.Read(async r =>
        {
            var designations = await r.Select<Designation>();
            await r.LoadAssociatedRecords(designations);
            return designations;
        }));
        Assert.Equal(new PageLineRange(new PageLine(7, 3), new PageLine(7, 5)), designation.Limit!.PageLineRange);

        // Assert.Single works here only because the fresh case's exports folder holds just this
        // export's file.
        var text = File.ReadAllText(Assert.Single(await Export(app, held, ExportFormat.DesignationScriptsAsText, script)));
        Assert.Contains("[ID=DL1 Doe designations]", text);
        // The text export writes the range as its start and end page and line numbers.
        Assert.Contains("7 3 7 5", text);
    }

    [Fact]
    public async Task CaptionsExportForADesignationListAsWebVtt()
    {
        using var app = new CoreApp();
        using var held = await app.OpenNewCase("Smith v Jones");
        // Synced lines carry video times, which the captions need for their cue timings.
        var (depo, lines) = await ImportTranscript(app, held, synced: true);
        var script = await Designate(app, held, depo, lines, new PageLine(7, 3), new PageLine(7, 5));

        var path = Assert.Single(await Export(app, held, ExportFormat.DesignationScriptsAsClosedCaptions, script));

        Assert.Equal(".vtt", Path.GetExtension(path));
        var text = File.ReadAllText(path);
        Assert.StartsWith("WEBVTT", text);
        Assert.Contains("-->", text);
        Assert.Contains("Question 4 about the contract?", text);
    }

    [Fact]
    public async Task CaseSearchFindsTheDepositionByItsDeponent()
    {
        using var app = new CoreApp();
        using var held = await app.OpenNewCase("Smith v Jones");
        var (depo, _) = await ImportTranscript(app, held);
        var search = app.Get<IUnifiedSearchMediaProvider>();

        // A search session is started before searching.
        search.BeginSession();
        var found = await search.Search("Doe", CancellationToken.None);

        Assert.True(search.IsAvailable);
        // A result's subtitle begins with the deposition's barcode followed by a space.
        Assert.Contains(found, r => r.Subtitle.StartsWith(depo.Barcode + " "));
        // No deponent is named Roe, so this search finds nothing.
        Assert.Empty(await search.Search("Roe", CancellationToken.None));
    }

    [Fact]
    public async Task APluginSessionScriptReadsTheOpenCasesDepositions()
    {
        using var app = new CoreApp();
        using var held = await app.OpenNewCase("Smith v Jones");
        await ImportTranscript(app, held);
        using var session = app.Get<IPluginHost>().CreateSession(null);

        // The expression reads the case name and the first deposition's deponent through the
        // session's oblaro.case object.
        var result = session.Evaluate("oblaro.case.info().name + ': ' + oblaro.case.depositions.all()[0].deponent");

        // On failure, the session's output is passed as the assertion message.
        Assert.False(result.IsError, result.Output);
        Assert.Contains("Smith v Jones: ", result.Output);
        Assert.Contains("Doe", result.Output);
    }

    /// <summary>A 25-line transcript of page 7 (text, or synced XML) imported as ImportCommand imports it behind its licence gate, the user naming the deponent John Doe.</summary>
    internal static async Task<(Deposition Depo, IReadOnlyList<TranscriptLine> Lines)> ImportTranscript(CoreApp app, ICaseContext held, bool synced = false)
    {
        // The tuple sets the three dialog fields and then yields DialogResult.Yes through Item4.
        // Any dialog other than the transcript-info dialog gets null.
        app.Navigation.Answer = dialog => dialog is IEditTranscriptInfoViewModel info
            ? (info.IsNonDepoTranscript = false, info.DeponentFirstName = "John", info.DeponentLastName = "Doe", DialogResult.Yes).Item4 : null;
        var path = Path.Combine(app.Folder, synced ? "transcript.xml" : "transcript.txt");
        var text = Enumerable.Range(1, 25).Select(line => synced
            ? $"<depoLine prefix=\"Q\" text=\"Question {line} about the contract?\" page=\"7\" line=\"{line}\" videoID=\"1\" videoStart=\"{2 * line}\" videoStop=\"{2 * line + 2}\" isSynched=\"yes\" />"
            : $"7:{line}      Q.   Question {line} about the contract?");
        // A synced transcript in the program's own transcript file format, its lines timed two seconds apart.
        File.WriteAllLines(path, synced ? ["<oblaRo><deposition mediaId=\"DoeJohn\" depoLastName=\"Doe\" depoFirstName=\"John\" linesPerPage=\"25\">",
            "<depoVideo filename=\"doe.mpg\" ID=\"1\" startTime=\"0\" stopTime=\"60\" firstPGLN=\"701\" lastPGLN=\"725\">", ..text, "</depoVideo></deposition></oblaRo>"] : text);

        // With the format the transcripts tab asks for.
        var import = app.Get<Func<ImportSettings, ICaseContext, IImportContext>>()(app.Get<IAppSettings>().Import.Clone(true), held);
        var status = new ExecutionStatus();
        // The single file is imported in the Transcripts format, with null as the third argument
        // of CreateImports.
        await import.Import(import.CreateImports(ImportFormat.Transcripts, new[] { path }.AsReadOnlyArray(), null), status);

        // Any errors collected during the import are joined into the assertion message.
        Assert.False(status.HasErrors, string.Join("; ", status.Exceptions));
        // Associated records are loaded so that the deposition's transcript and lines can be read.
        var depo = Assert.Single(await held.Repository.Read(async r =>
        {
            var depos = await r.Select<Deposition>();
            await r.LoadAssociatedRecords(depos);
            return depos;
        }));
        // Importing must have left transcript lines on the deposition; these are what Designate
        // filters.
        Assert.True(depo.TryGetTranscriptLines(out var lines));
        return (depo, lines);
    }

    /// <summary>A designation list holding the range, as the transcript viewer makes one from a selection with the first highlighter.</summary>
    internal static async Task<IScriptRecord> Designate(CoreApp app, ICaseContext held, Deposition depo, IReadOnlyList<TranscriptLine> lines, PageLine first, PageLine last)
    {
        var toolkit = app.Get<ITranscriptToolkit>();
        var script = held.Repository.CreateRecord<DesignationScript>();
        script.Name = "Doe designations";
        using var repo = await held.Repository.OpenReadWrite();
        // In a fresh case the id stays "DL1", which the text export test expects to find.
        script.Id = await BarcodeHelper.GetFirstAvailableId("DL1", repo, useAppendedUnderscoreIfChanging: true);
        await repo.Save(script);
        // Scenes are inserted at index 0 with the first highlighter, and only lines inside the
        // inclusive first..last range are passed.
        var scenes = await toolkit.InsertDesignationScenes(0, script, depo, toolkit.Highlighters[0],
            lines.Where(l => l.PageLine >= first && l.PageLine <= last).ToReadOnly(), repo);
        // The changes are committed before the repository is disposed, so later reads can see the
        // list and its scene.
        await repo.CommitChanges();
        // A contiguous range gives exactly one scene.
        Assert.Single(scenes);
        return script;
    }

    /// <summary>The steps ExportCommand takes behind its licence gate once its dialog is answered; gives the files written.</summary>
    internal static async Task<string[]> Export(CoreApp app, ICaseContext held, ExportFormat format, params IRecord[] records)
    {
        var export = app.Get<Func<ExportSettings, ICaseContext, IExportContext>>()(app.Get<IAppSettings>().Export.Clone(true), held);
        var status = new ExecutionStatus();
        // The exports are created from the given records in the requested format and then run with
        // the same status.
        await export.Export(await export.CreateExports(format, records.AsReadOnlyArray()), status);
        Assert.False(status.HasErrors, string.Join("; ", status.Exceptions));
        // Every file in the exports folder is returned, not only the files this call wrote.
        return Directory.GetFiles(held.CasePaths.ExportsFolder);
    }
}
