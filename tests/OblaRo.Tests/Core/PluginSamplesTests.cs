/*
 * Builds one case holding a synced transcript, a designation list, and a registered PDF and video
 * with a clip. It then runs each bundled sample from the extension studio with the matching record
 * selected and checks that its file lands in the exports or reports folder. The helpers run in a
 * fixed order, because Designate needs the imported deposition. SelectingNavigation answers the
 * Media Bar getter with a MediaBar proxy that reads the navigation's Selected list, so setting
 * Selected before each run decides what the script sees. The ffmpeg argument check is tested on
 * its own.
 */
using System.Reflection;
using Autofac;
using OblaRo.Collections;
using OblaRo.Commands;
using OblaRo.Data;
using OblaRo.IO;
using OblaRo.IO.Import;
using OblaRo.Media;
using OblaRo.Models;
using OblaRo.Plugins;
using OblaRo.Presentation.Composition;
using OblaRo.Services;
using OblaRo.Settings;
using OblaRo.Threading;
using OblaRo.Transcripts;
using OblaRo.ViewModels;
using OblaRo.ViewModels.Designations;
using OblaRo.ViewModels.MediaRegistration;
using OblaRo.ViewModels.Plugins;

namespace OblaRo.Tests.Core;

/// <summary>The bundled sample plugins, each run from the extension studio's sample list on the Media Bar's selection.</summary>
public class PluginSamplesTests
{
    /// <summary>The shell's navigation with a Media Bar whose selection the test sets.</summary>
    public class SelectingNavigation : CoreApp.ShellNavigation
    {
        /// <summary>
        /// Replaced whole before each sample run; GetSelectedRecords hands back this very list, so
        /// the bar always reflects the latest assignment.
        /// </summary>
        public IReadOnlyList<ICaseRecord> Selected = [];

        /// <summary>
        /// Only the MediaBar property's getter, compiled as get_MediaBar, is intercepted; every
        /// other navigation call falls through to ShellNavigation. Each read makes a new proxy, but
        /// all of them read the same Selected list.
        /// </summary>
        protected override object? Invoke(MethodInfo? method, object?[]? args) => method!.Name == "get_MediaBar"
            ? MediaBar.Of(this) : base.Invoke(method, args);
    }

    /// <summary>The Media Bar: its selection is the navigation's; a sidebar shown joins its sidebars.</summary>
    public class MediaBar : DispatchProxy
    {
        /// <summary>
        /// DispatchProxy.Create builds the instance itself, so Of sets this field straight after
        /// creation; it is null until then.
        /// </summary>
        private SelectingNavigation _navigation = null!;

        public static IMediaBarViewModel Of(SelectingNavigation navigation)
        {
            // Create returns the interface type, so the cast goes through object to reach the
            // proxy class and its private field.
            var bar = DispatchProxy.Create<IMediaBarViewModel, MediaBar>();
            ((MediaBar)(object)bar)._navigation = navigation;
            return bar;
        }

        /// <summary>
        /// Only GetSelectedRecords and the Sidebars getter are answered; Sidebars gives a new empty
        /// list on every read, and every other member returns null.
        /// </summary>
        protected override object? Invoke(MethodInfo? method, object?[]? args) =>
            method!.Name == nameof(IMediaBarViewModel.GetSelectedRecords) ? _navigation.Selected
            : method.Name == "get_Sidebars" ? new ObservableList<ViewModels.MediaTrees.IMediaSidebarViewModel>() : null;
    }

    /// <summary>RegisterMediaCommand behind its licence gate.</summary>
    private sealed class BehindLicenceGate(Func<ICaseContext, IMediaRegistrationViewModel> factory, Lazy<IDataContext> data, ICommandContext context)
        : RegisterMediaCommand(factory, data, context)
    {
        /// <summary>
        /// Calls the protected ExecuteOverride directly with a fresh ExecutionStatus, passing the
        /// case to register into.
        /// </summary>
        public Task<CommandResult> Run(RegisterMediaParameter p, ICaseContext c) => ExecuteOverride(p, c, new ExecutionStatus());
    }

    [Fact]
    public async Task EachSampleRunsFromTheStudioAndWritesItsFile()
    {
        // The non-generic Create lets the proxy's type be SelectingNavigation, and the cast keeps
        // access to Selected and Answer.
        var navigation = (SelectingNavigation)DispatchProxy.Create(typeof(INavigationService), typeof(SelectingNavigation));
        // The shell's part as the ffmpeg tests give it (the ffmpeg integration, the shell's media provider), with a Media Bar.
        using var app = new CoreApp(shell =>
        {
            // ExternallyOwned keeps the container from disposing the proxy the test goes on using.
            shell.RegisterInstance((INavigationService)navigation).ExternallyOwned();
            shell.Register(new[] { typeof(FFprobe).Assembly }.AsReadOnlyArray());
            shell.RegisterType<Media.FFmpegTests.ShellMediaProvider>().As<IMediaProvider>().As<IDrawingProvider>().As<IDocumentProvider>()
                .As<IAudiovisualProvider>().As<ITextMetricsProvider>().SingleInstance();
            // Each listed service resolves to a factory that throws NotSupportedException naming
            // that interface, so a sample reaching for one fails with that name. The foreach
            // variable is fresh per pass, so each lambda names its own type.
            foreach (var absent in new[] { typeof(IImageablePdfPage), typeof(IImageablePdfDocument), typeof(IWordDocument), typeof(IBackgroundPresentationHost) })
                shell.Register<object>(_ => throw new NotSupportedException(absent.Name)).As(absent);
        });
        using var held = await app.OpenNewCase("Smith v Jones");
        // Order matters: the transcript must exist before Designate, and RegisterMedia is
        // independent of both.
        var depo = await ImportTranscript(app, navigation, held);
        var script = await Designate(app, held, depo);
        var (document, clip) = await RegisterMedia(app, navigation, held);
        var studio = (ExtensionComposerViewModel)app.Get<IExtensionComposerViewModel>();

        // Each row gives the sample's name, the record selected for it, and the file name it must
        // write.
        foreach (var (sample, selection, file) in new (string, ICaseRecord, string)[]
        {
            ("Custom Transcript Report", depo, depo.Barcode + " transcript.pdf"),
            ("Deponent Time Estimate Report", script, "Deponent Time Estimate.xlsx"),
            ("Transcript to SubRip Captions", depo, "doe.srt"),
            ("Document to PowerPoint Deck", document, document.Barcode + ".pptx"),
            ("Clip to Animated GIF", clip, clip.Barcode + ".gif"),
        })
        {
            navigation.Selected = [selection];
            var chosen = studio.Samples.Single(s => s.Name == sample);
            studio.LoadSample(chosen);
            // Run returns while the script still runs, so the loop polls IsBusy every 50 ms with
            // no time limit.
            studio.Run();
            while (studio.IsBusy) await Task.Delay(50);

            // The last console entry must be a Result; otherwise the failure message shows that
            // entry's text.
            Assert.True(studio.Output[^1].Kind == ConsoleEntryKind.Result, sample + ": " + studio.Output[^1].Text);
            // Export samples write under ExportsFolder, and every other kind under ReportsFolder.
            Assert.True(File.Exists(Path.Combine(chosen.Kind == ExtensionKind.Export ? held.CasePaths.ExportsFolder : held.CasePaths.ReportsFolder, file)), file);
        }
    }

    /// <summary>An absolute path among an extension's ffmpeg arguments, which ffmpeg would write as one more output, is refused.</summary>
    [Fact]
    public void AnAbsolutePathAmongTheFFmpegArgumentsIsRefused() =>
        Assert.Throws<ArgumentException>(() => PluginFFmpegArguments.Validate(["-an", "-vf", "fps=10", "/tmp/elsewhere.gif"]));

    /// <summary>A synced 25-line transcript of page 7 imported as ImportCommand imports it behind its licence gate.</summary>
    private static async Task<Deposition> ImportTranscript(CoreApp app, SelectingNavigation navigation, ICaseContext held)
    {
        // Only the transcript info dialog is answered: the tuple sets the deponent fields in order
        // and its fourth item, Yes, is the result. Every other dialog gets null.
        navigation.Answer = dialog => dialog is IEditTranscriptInfoViewModel info
            ? (info.IsNonDepoTranscript = false, info.DeponentFirstName = "John", info.DeponentLastName = "Doe", DialogResult.Yes).Item4 : null;
        var path = Path.Combine(app.Folder, "transcript.xml");
        File.WriteAllLines(path, ["<oblaRo><deposition mediaId=\"DoeJohn\" depoLastName=\"Doe\" depoFirstName=\"John\" linesPerPage=\"25\">",
            "<depoVideo filename=\"doe.mpg\" ID=\"1\" startTime=\"0\" stopTime=\"60\" firstPGLN=\"701\" lastPGLN=\"725\">",
            ..Enumerable.Range(1, 25).Select(line => $"<depoLine prefix=\"Q\" text=\"Question {line} about the contract?\" page=\"7\" line=\"{line}\" " +
                $"videoID=\"1\" videoStart=\"{2 * line}\" videoStop=\"{2 * line + 2}\" isSynched=\"yes\" />"),
            "</depoVideo></deposition></oblaRo>"]);
        var import = app.Get<Func<ImportSettings, ICaseContext, IImportContext>>()(app.Get<IAppSettings>().Import.Clone(true), held);
        var status = new ExecutionStatus();
        await import.Import(import.CreateImports(ImportFormat.Transcripts, new[] { path }.AsReadOnlyArray(), null), status);
        Assert.False(status.HasErrors, string.Join("; ", status.Exceptions));
        // Exactly one deposition must come out of the import, or Assert.Single fails.
        return Assert.Single(await held.Repository.Read(r => r.Select<Deposition>()));
    }

    /// <summary>
    /// A two-page PDF and a video registered as RegisterMediaCommand registers them behind its licence gate, and a clip
    /// of the video imported from a clips text file; the install folder's ffmpeg folder holds the system's ffmpeg.
    /// </summary>
    private static async Task<(Document, Clip)> RegisterMedia(CoreApp app, SelectingNavigation navigation, ICaseContext held)
    {
        var install = Path.Combine(app.Folder, "install", "ffmpeg");
        Directory.CreateDirectory(install);
        // The link makes install/ffmpeg/ffmpeg point at /usr/bin/ffmpeg, and InstallFolder is set
        // to install, the folder above it.
        File.CreateSymbolicLink(Path.Combine(install, "ffmpeg"), "/usr/bin/ffmpeg");
        ((Paths)app.Get<IPaths>()).InstallFolder = Path.GetDirectoryName(install)!;
        var pdf = Path.Combine(app.Folder, "Contract.pdf");
        // Two 612 by 792 pages, the first with a red rectangle and the second with a blue one.
        using (var document = SkiaSharp.SKDocument.CreatePdf(pdf))
            foreach (var color in new[] { SkiaSharp.SKColors.Red, SkiaSharp.SKColors.Blue })
                document.BeginPage(612, 792).DrawRect(100, 100, 400, 500, new SkiaSharp.SKPaint { Color = color });
        var video = Path.Combine(app.Folder, "Witness.mp4");
        // A 12-second 320x240 test pattern at 25 fps; WaitForExit keeps registration from starting
        // on an unfinished file.
        using (var ffmpeg = System.Diagnostics.Process.Start("/usr/bin/ffmpeg", $"-v error -y -f lavfi -i testsrc=duration=12:size=320x240:rate=25 -pix_fmt yuv420p \"{video}\""))
            ffmpeg.WaitForExit();

        // The registration's file types, as the program's start sets them before it reads the user's settings.
        await app.Get<IAppSettings>().LoadDefaults();
        // The registration dialog is accepted as it opens, with its defaults.
        navigation.Answer = dialog => dialog is IMediaRegistrationViewModel ? DialogResult.Yes : null;
        var command = new BehindLicenceGate(app.Get<Func<ICaseContext, IMediaRegistrationViewModel>>(), app.Get<Lazy<IDataContext>>(), app.Get<ICommandContext>());
        var result = await command.Run(new RegisterMediaParameter(new[] { pdf, video }.AsReadOnlyArray()), held);
        Assert.True(result.IsCompleted, result.ToString());
        var registered = await held.Repository.Read(r => r.Select<IL1Media>());

        var clips = Path.Combine(app.Folder, "clips.txt");
        // The header names the video by its barcode plus ".1", and the clip runs from 1 s to 12 s,
        // the end of the video.
        File.WriteAllLines(clips, ["[SEGMENT=" + registered.OfType<Audiovisual>().Single().Barcode + ".1]", "0:00:01 0:00:12"]);
        var import = app.Get<Func<ImportSettings, ICaseContext, IImportContext>>()(app.Get<IAppSettings>().Import.Clone(true), held);
        var status = new ExecutionStatus();
        await import.Import(import.CreateImports(ImportFormat.Clips | ImportFormat.AsText, new[] { clips }.AsReadOnlyArray(), null), status);
        Assert.False(status.HasErrors, string.Join("; ", status.Exceptions));
        // One document and exactly one clip are expected; Single throws if registration or the
        // clip import made more.
        return (registered.OfType<Document>().Single(), Assert.Single(await held.Repository.Read(r => r.Select<Clip>())));
    }

    /// <summary>A designation list of lines 7:3 to 7:5, as the transcript viewer makes one with the first highlighter.</summary>
    private static async Task<DesignationScript> Designate(CoreApp app, ICaseContext held, Deposition depo)
    {
        // The deposition's associated records are loaded first; TryGetTranscriptLines is then
        // asserted to succeed.
        await held.Repository.Read(r => r.LoadAssociatedRecords(new[] { depo }.AsReadOnlyArray()));
        Assert.True(depo.TryGetTranscriptLines(out var lines));
        var toolkit = app.Get<ITranscriptToolkit>();
        var script = held.Repository.CreateRecord<DesignationScript>();
        script.Name = "Doe designations";
        script.Id = "DL1";
        using var repo = await held.Repository.OpenReadWrite();
        await repo.Save(script);
        await toolkit.InsertDesignationScenes(0, script, depo, toolkit.Highlighters[0],
            lines.Where(l => l.PageLine >= new PageLine(7, 3) && l.PageLine <= new PageLine(7, 5)).ToReadOnly(), repo);
        await repo.CommitChanges();
        return script;
    }
}
