/*
 * Tests that read case records as the program's readers do, query them through the plugin host,
 * and run the jobs that write them. MediaApp, MakeMedia and AddMediaToNotebooks are shared
 * helpers. MediaApp builds a core with the ffmpeg integration, lets a caller add shell
 * registrations last, loads default settings and links ffmpeg and ffprobe into the install folder.
 * MakeMedia writes the sample files, and AddMediaToNotebooks runs Add Media over them with the
 * dialog accepted. Every test opens its own case; the collection attribute keeps these tests from
 * running in parallel.
 */
using System.Diagnostics;
using Autofac;
using OblaRo.Collections;
using OblaRo.Commands;
using OblaRo.Data;
using OblaRo.IO;
using OblaRo.IO.Export;
using OblaRo.Media;
using OblaRo.Models;
using OblaRo.Plugins;
using OblaRo.Services;
using OblaRo.Settings;
using OblaRo.Tests.Media;
using OblaRo.Threading;
using OblaRo.ViewModels.Designations;
using OblaRo.ViewModels.MediaRegistration;
using SkiaSharp;

namespace OblaRo.Tests.Core;

/// <summary>Run alone: each job opens a case, which saves the recent cases to the user's one settings file.</summary>
[CollectionDefinition(nameof(RecordLoading), DisableParallelization = true)]
public class RecordLoading;

/// <summary>Case records read as the program's readers read them, whole, and the jobs that write them: Add Media, the designations wizard.</summary>
[Collection(nameof(RecordLoading))]
public class RecordLoadingTests
{
    [Fact]
    public async Task ADesignationListLoadedAsTheMediaTreeLoadsItExportsItsRangesAndCaptions()
    {
        using var app = new CoreApp();
        using var held = await app.OpenNewCase("Smith v Jones");
        var (depo, lines) = await CaseJobsTests.ImportTranscript(app, held, synced: true);
        await CaseJobsTests.Designate(app, held, depo, lines, new PageLine(7, 3), new PageLine(7, 5));

        var (script, viewed) = await held.Repository.Read(async r =>
        {
            var scripts = await r.Select<DesignationScript>();
            // LoadChildren fills the scripts' child records, as the media tree does, before the
            // script is exported.
            await r.LoadChildren(scripts);
            // The transcript viewer reads its deposition again by key.
            return (scripts[0], (await r.Select<Deposition>(new RecordRange(new PrimaryKeyFilter(depo.AutoId))))[0]);
        });

        Assert.NotNull(viewed.Transcript);
        var text = File.ReadAllText(Assert.Single(await CaseJobsTests.Export(app, held, ExportFormat.DesignationScriptsAsText, script)));
        // The text export writes the range as start page, start line, end page, end line: 7:3 to
        // 7:5 becomes "7 3 7 5".
        Assert.Contains("7 3 7 5", text);
        var captions = (await CaseJobsTests.Export(app, held, ExportFormat.DesignationScriptsAsClosedCaptions, script)).Single(f => f.EndsWith(".vtt"));
        Assert.Contains("Question 4 about the contract?", File.ReadAllText(captions));
    }

    [Fact]
    public async Task PluginsAndTheMcpToolReadDesignationsAndDeponents()
    {
        using var app = new CoreApp();
        using var held = await app.OpenNewCase("Smith v Jones");
        var (depo, lines) = await CaseJobsTests.ImportTranscript(app, held, synced: true);
        var script = await CaseJobsTests.Designate(app, held, depo, lines, new PageLine(7, 3), new PageLine(7, 5));
        // The plugin session evaluates JavaScript against the case that is open in the app.
        using var session = app.Get<IPluginHost>().CreateSession(null);

        var all = session.Evaluate("JSON.stringify(oblaro.case.designations.all())");
        var forScript = session.Evaluate($"JSON.stringify(oblaro.case.designations.forScript('{script.Barcode}'))");
        var record = app.Get<IPluginDataReader>().RecordJson(depo.Barcode);

        // IsError reports a script failure, and the output is shown as the assertion message.
        Assert.False(all.IsError, all.Output);
        Assert.Contains("Doe, John", all.Output);
        Assert.Contains("7:3-7:5", forScript.Output);
        // The range's stop time is expected as 12 seconds. The quotes in this output are
        // backslash-escaped, unlike the raw JSON from RecordJson below.
        Assert.Contains("stopSeconds\\\":12", forScript.Output);
        Assert.Contains("\"deponent\":\"Doe, John\"", record);
    }

    [Fact]
    public void APluginsRandomValuesFillOnlyTheViewItPasses()
    {
        using var app = new CoreApp();
        using var session = app.Get<IPluginHost>().CreateSession(null);

        // getRandomValues is given the view over bytes 8 to 15 of a 64-byte array. The script sums
        // every byte outside that view, which stays 0 only if nothing outside it was written.
        var run = session.Evaluate("var b = new Uint8Array(64); crypto.getRandomValues(b.subarray(8, 16)); var outside = 0;"
            + " for (var i = 0; i < 64; i++) { if (i < 8 || i >= 16) outside += b[i]; } String(outside)");

        Assert.False(run.IsError, run.Output);
        // The quotes are trimmed because the session's output may be a quoted string.
        Assert.Equal("0", run.Output.Trim('"'));
    }

    /// <summary>RegisterMediaCommand run behind its licence gate.</summary>
    internal sealed class AddMedia(Func<ICaseContext, IMediaRegistrationViewModel> factory, Lazy<IDataContext> data, ICommandContext context)
        : RegisterMediaCommand(factory, data, context)
    {
        public Task<CommandResult> Run(RegisterMediaParameter p, ICaseContext c) => ExecuteOverride(p, c, new ExecutionStatus());
    }

    /// <summary>The core with the ffmpeg integration and the shell's media provider, as the ffmpeg jobs give it, its install folder holding ffmpeg.</summary>
    internal static async Task<CoreApp> MediaApp(Action<ContainerBuilder>? shell = null)
    {
        var app = new CoreApp(builder =>
        {
            builder.Register(new[] { typeof(FFprobe).Assembly }.AsReadOnlyArray());
            builder.RegisterType<FFmpegTests.ShellMediaProvider>().As<IMediaProvider>().As<IDrawingProvider>().As<IDocumentProvider>().As<IAudiovisualProvider>().SingleInstance();
            foreach (var absent in new[] { typeof(IImageablePdfPage), typeof(IImageablePdfDocument), typeof(IWordDocument), typeof(OblaRo.Presentation.Composition.IBackgroundPresentationHost) })
                builder.Register<object>(_ => throw new NotSupportedException(absent.Name)).As(absent).PreserveExistingDefaults();
            // The shell hook runs after the defaults, so its registrations take precedence over
            // them. For example, the page-count test's fake IImageablePdfDocument replaces the
            // throwing one.
            shell?.Invoke(builder);
        });
        await app.Get<IAppSettings>().LoadDefaults();
        // The Parent of install/ffmpeg is the install folder itself.
        var install = Directory.CreateDirectory(Path.Combine(app.Folder, "install", "ffmpeg")).Parent!.FullName;
        foreach (var program in new[] { "ffmpeg", "ffprobe" })
            File.CreateSymbolicLink(Path.Combine(install, "ffmpeg", program), "/usr/bin/" + program);
        ((Paths)app.Get<IPaths>()).InstallFolder = install;
        return app;
    }

    /// <summary>A media folder holding a 2-page PDF, an image, a video and an audio file.</summary>
    internal static string MakeMedia(CoreApp app)
    {
        var media = Directory.CreateDirectory(Path.Combine(app.Folder, "media")).FullName;
        using (var stream = File.Create(Path.Combine(media, "Contract.pdf")))
        using (var pdf = SKDocument.CreatePdf(stream))
            for (var i = 0; i < 2; i++) { pdf.BeginPage(612, 792).DrawRect(72, 72, 100 + i, 50, new SKPaint()); pdf.EndPage(); }
        // An empty 64x48 bitmap is encoded as a PNG at quality 100.
        using (var bitmap = new SKBitmap(64, 48))
            File.WriteAllBytes(Path.Combine(media, "Photo.png"), bitmap.Encode(SKEncodedImageFormat.Png, 100).ToArray());
        // The same ffmpeg call makes a 2-second test-pattern MP4 and a 2-second sine-wave WAV.
        // Each call is waited on so the files exist before returning.
        foreach (var (name, input) in new[] { ("Scene.mp4", "testsrc=duration=2:size=160x120:rate=10 -pix_fmt yuv420p"), ("Call.wav", "sine=duration=2") })
            Process.Start("/usr/bin/ffmpeg", $"-loglevel error -f lavfi -i {input} {Path.Combine(media, name)}")!.WaitForExit();
        return media;
    }

    /// <summary>Add Media of the folder's files into notebooks, the user accepting the dialog.</summary>
    internal static Task<CommandResult> AddMediaToNotebooks(CoreApp app, ICaseContext held, string media)
    {
        app.Navigation.Answer = dialog => dialog is IMediaRegistrationViewModel ? DialogResult.Yes : null;
        // The command is built by hand from container services, since AddMedia is not registered
        // in these apps.
        var command = new AddMedia(app.Get<Func<ICaseContext, IMediaRegistrationViewModel>>(), app.Get<Lazy<IDataContext>>(), app.Get<ICommandContext>());
        // CreateNotebooks makes Add Media file the registered items into notebooks, which the
        // package export test relies on.
        return command.Run(new RegisterMediaParameter(Directory.GetFiles(media).AsReadOnlyArray()) { CreateNotebooks = true }, held);
    }

    [Fact]
    public async Task AddMediaBringsAPdfAnImageAVideoAndAnAudioFileWithTheirFilesCopied()
    {
        using var app = await MediaApp();
        using var held = await app.OpenNewCase("Smith v Jones");
        var media = MakeMedia(app);
        // A harmless mistake: a file named as a PDF that is none. The dialog flags it, and the rest come in.
        File.WriteAllText(Path.Combine(media, "Broken.pdf"), "not a PDF");

        var result = await AddMediaToNotebooks(app, held, media);

        Assert.True(result.IsCompleted, result.HandledException?.ToString());
        var added = await held.Repository.Read(r => r.Select<IL1Media>());
        // Five files are in the folder, but Broken.pdf is not added, leaving 4 records.
        Assert.Equal(4, added.Count);
        Assert.Equal(2, added.OfType<Document>().Single(d => d.Id == "Contract").ChildCount);
        // A document's pages get media ids of the form "Contract.N"; page 2 exists because the PDF
        // has two pages.
        Assert.IsType<Page>(Assert.Single(await held.Repository.Read(r => r.FindByMediaId("Contract.2"))));
        foreach (var name in new[] { "Contract.pdf", "Photo.png", "Scene.mp4", "Call.wav" })
            Assert.Single(Directory.GetFiles(held.CasePaths.CaseFolder, name, SearchOption.AllDirectories));

        // The notebooks Add Media filed them in export as a package with their items.
        var notebooks = await held.Repository.Read(r => r.FindNotebooks(null!));
        var package = Assert.Single(await CaseJobsTests.Export(app, held, ExportFormat.NotebooksAsPackage, Assert.Single(notebooks)));
        using var zip = System.IO.Compression.ZipFile.OpenRead(package);
        using var xml = new StreamReader(zip.GetEntry("_notebooks/Notebooks.xml")!.Open());
        Assert.Contains("MediaId=\"Contract\"", xml.ReadToEnd());
    }

    [Fact]
    public async Task AVideoWhoseFileIsGoneIsListedAsMissingMedia()
    {
        using var app = await MediaApp();
        using var held = await app.OpenNewCase("Smith v Jones");
        Assert.True((await AddMediaToNotebooks(app, held, MakeMedia(app))).IsCompleted);

        // Only the copy in the case folder is deleted; the record stays, so the missing-media
        // report lists its file.
        File.Delete(Assert.Single(Directory.GetFiles(held.CasePaths.CaseFolder, "Scene.mp4", SearchOption.AllDirectories)));

        Assert.Contains("Scene.mp4", app.Get<IPluginDataReader>().MissingMediaJson());
    }

    [Fact]
    public async Task APdfThatGainedAPageIsNotAskedAboutAgainByALaterCheckWhileTheUserAnswersTheFirst()
    {
        // The same FileNavigation as the edit tests, created here because this app registers it
        // through the shell hook.
        var navigation = (RecordEditJobsTests.FileNavigation)System.Reflection.DispatchProxy.Create(typeof(INavigationService), typeof(RecordEditJobsTests.FileNavigation));
        // The shell's PDF reader counts the pages of the file written below.
        using var app = await MediaApp(b =>
        {
            b.RegisterInstance((INavigationService)navigation).ExternallyOwned();
            // The fake reports 3 pages for any PDF read through IImageablePdfDocument, matching
            // the file rewritten below.
            b.Register(_ => Integrations.SkiaIntegrationTests.Fake.Of<IImageablePdfDocument>(("GetPageCount", _ => 3)));
        });
        navigation.Answer = dialog => app.Navigation.Answer?.Invoke(dialog);
        navigation.Messages = app.Get<Func<OblaRo.ViewModels.IMessageBoxViewModel>>();
        using var held = await app.OpenNewCase("Smith v Jones");
        Assert.True((await AddMediaToNotebooks(app, held, MakeMedia(app))).IsCompleted);
        var contract = (await held.Repository.Read(r => r.Select<Document>())).Single(d => d.Id == "Contract");
        // The case's copy of Contract is rewritten with 3 pages, while its record still has 2, so
        // a check finds a changed count.
        using (var stream = File.Create(contract.GetAbsoluteFilePath()))
        using (var pdf = SKDocument.CreatePdf(stream))
            for (var i = 0; i < 3; i++) { pdf.BeginPage(612, 792).DrawRect(72, 72, 100 + i, 50, new SKPaint()); pdf.EndPage(); }
        // The user takes a while to answer the first prompt, and declines the pages.
        var asked = 0;
        using var answered = new ManualResetEventSlim();
        // Interlocked makes only the first prompt wait, for at most 10 seconds, until answered is
        // set. Every prompt is answered No.
        app.Navigation.Answer = dialog => dialog is OblaRo.ViewModels.IMessageBoxViewModel
            ? (Interlocked.Increment(ref asked) == 1 && answered.Wait(10000), DialogResult.No).Item2 : null;
        var toolkit = app.Get<IPdfToolkit>();

        // The first check runs on a pool thread, and the test waits until its prompt is showing.
        var first = Task.Run(() => toolkit.CheckPageCount(contract));
        await ViewActionJobsTests.Until(() => asked == 1);
        // Both of these checks run while the first prompt is still open. They must return
        // Unchanged without asking, so asked stays at 1.
        var second = await toolkit.CheckPageCount(contract);
        var third = await toolkit.CheckPageCount(contract);
        // Releasing the first prompt lets its No answer return, making the first check Declined.
        answered.Set();

        Assert.Equal(PdfPageCheckOutcome.Unchanged, second);
        Assert.Equal(PdfPageCheckOutcome.Unchanged, third);
        Assert.Equal(1, asked);
        Assert.Equal(PdfPageCheckOutcome.Declined, await first);
    }

    /// <summary>ShowDesignationsWizardViewCommand run behind its licence gate.</summary>
    private sealed class Wizard(Func<ICaseContext, IDesignationsWizardViewModel> factory, ICommandContext context) : ShowDesignationsWizardViewCommand(factory, context)
    {
        /// <summary>
        /// The command takes no parameter, so null is passed.
        /// </summary>
        public Task<CommandResult> Run(ICaseContext c) => ExecuteOverride(null!, c, new ExecutionStatus());
    }

    /// <summary>
    /// The wizard is run with its auto-update setting both off and on.
    /// </summary>
    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task TheDesignationsWizardStoresTheListTheUserTypesIn(bool autoUpdate)
    {
        // The shell's file system items the wizard's tree can make; no job here reads one.
        using var app = new CoreApp(shell => shell.Register<IFilesystemItem>((_, _) => throw new NotSupportedException()));
        using var held = await app.OpenNewCase("Smith v Jones");
        var (depo, _) = await CaseJobsTests.ImportTranscript(app, held, synced: true);
        app.Get<IAppSettings>().Designations.IsWizardAutoUpdateEnabled = autoUpdate;
        // The user types a list in the wizard's editor and saves it.
        app.Navigation.Answer = dialog =>
        {
            if (dialog is not IDesignationsWizardViewModel wizard)
                return null;
            wizard.ViewAttached(new object());
            wizard.ViewAppearing();
            wizard.ViewAppeared();
            // The deposition and highlighter options fill in after the view appears, so the answer
            // waits up to 5 seconds for both.
            SpinWait.SpinUntil(() => wizard.DepositionOptions?.Count > 0 && wizard.HighlighterOptions?.Count > 0, 5000);
            // The lines give the list's id, the transcript by id and highlighter 1, then two
            // page:line ranges.
            foreach (var text in new[] { "[ID=DL2 Wizard list]", $"[transcript={depo.Id}]", "[hl=1]", "7:3 - 7:5", "7:10 - 7:12" })
                wizard.Lines.Add(wizard.CreateLine(text));
            // The wizard gets a second with the typed lines before it is closed.
            Thread.Sleep(1000);
            return wizard.TryClose(DialogResult.Yes).Result ? DialogResult.Yes : DialogResult.Cancel;
        };

        var result = await new Wizard(app.Get<Func<ICaseContext, IDesignationsWizardViewModel>>(), app.Get<ICommandContext>()).Run(held);

        Assert.True(result.IsCompleted);
        var designations = await held.Repository.Read(r => r.Select<Designation>());
        // The sort is of strings, so "7:10-7:12" comes before "7:3-7:5" because '1' sorts before
        // '3'.
        Assert.Equal(["7:10-7:12", "7:3-7:5"], designations.Select(d => d.Limit!.PageLineRange.ToString()).Order());
    }
}
