/*
 * Tests that drive the edit, delete, remap, optimize and add-media commands end to end against a
 * real case, ffmpeg and qpdf. Each nested command subclass calls its base's ExecuteOverride with a
 * fresh ExecutionStatus, and the container builds it from the registrations made in the
 * constructor. The constructor wires the proxied navigation service to the app's Navigation.Answer
 * and message-box factory. It then links ffmpeg, ffprobe and qpdf into an install folder and
 * points Paths at it. Each test scripts the user by setting Navigation.Answer before running a
 * command, and Accept walks a dialog through its view lifecycle before closing it.
 */
using System.Diagnostics;
using System.Reflection;
using Autofac;
using OblaRo.Collections;
using OblaRo.Commands;
using OblaRo.Data;
using OblaRo.IO;
using OblaRo.IO.Import;
using OblaRo.Media;
using OblaRo.Models;
using OblaRo.Presentation.Composition;
using OblaRo.Services;
using OblaRo.Settings;
using OblaRo.Tests.Media;
using OblaRo.Threading;
using OblaRo.Transcripts;
using OblaRo.ViewModels;
using OblaRo.ViewModels.Designations;
using OblaRo.ViewModels.Presentation;
using OblaRo.ViewModels.MediaRegistration;
using SkiaSharp;

namespace OblaRo.Tests.Core;

/// <summary>
/// Editing, deleting, remapping and optimizing a case's media through their commands, behind their licence gates, with
/// the ffmpeg integration and the shell's media provider, Debian's ffmpeg and qpdf found in the install folder where
/// the program looks (ffmpeg/, qpdf-ARCH/).
/// </summary>
public sealed class RecordEditJobsTests : IDisposable
{
    /// <summary>The shell's navigation with message dialogs (configured or not), and an open-file dialog in which the user picks <see cref="Chosen"/>.</summary>
    public class FileNavigation : UpdateJobsTests.MessageNavigation
    {
        /// <summary>
        /// The path the open-file dialog returns. It is read with a null-forgiving operator, so a
        /// test must set it before any command opens that dialog.
        /// </summary>
        public string? Chosen;

        /// <summary>
        /// A message dialog is answered here only when its first argument is null; other calls fall
        /// through to the base. Find's result type is Task&lt;T&gt; with T varying per call, so
        /// Task.FromResult is closed over that T by reflection and invoked with null.
        /// </summary>
        protected override object? Invoke(MethodInfo? method, object?[]? args) => method!.Name switch
        {
            nameof(INavigationService.ShowOpenFileDialog) => Task.FromResult(new FileDialogResult(true, [Chosen!])),
            nameof(INavigationService.CreateMessageDialog) when args![0] is null => Messages!(),
            // No view is open, and nothing is presented.
            nameof(INavigationService.Find) => typeof(Task).GetMethod(nameof(Task.FromResult))!.MakeGenericMethod(method.ReturnType.GetGenericArguments()[0]).Invoke(null, [null]),
            "get_Presentation" => DispatchProxy.Create<IPresentationContext, Unpresented>(),
            _ => base.Invoke(method, args),
        };
    }

    /// <summary>The shell's presentation with nothing shown: no canvases, and viewer and display hosts that hold nothing.</summary>
    public class Unpresented : CoreApp.Quiet
    {
        /// <summary>
        /// Each read of ViewModels yields a new empty list, so nothing added to one is seen by the
        /// next caller.
        /// </summary>
        protected override object? Invoke(MethodInfo? method, object?[]? args) => method!.Name switch
        {
            "get_ViewModels" => new ObservableList<ICanvasViewModel>(),
            "get_ViewerHost" or "get_PresentationHost" => DispatchProxy.Create<IPresentationHost, PresentationToolbarJobsTests.EmptyHost>(),
            _ => base.Invoke(method, args),
        };
    }

    /// <summary>
    /// Runs EditRecordsCommand on the given records. The dialog factories, saver and context come
    /// from the container because Edit is registered in the test's constructor.
    /// </summary>
    private sealed class Edit(Func<ICaseContext, IBatchEditViewModel> many, Func<ICaseContext, IEditRecordViewModel> one, IRecordEditSaver saver, ICommandContext context)
        : EditRecordsCommand(many, one, saver, context)
    {
        public Task<CommandResult> Run(IRecord[] records, ICaseContext c) => ExecuteOverride(new EditRecordsCommandParameter { Records = records.AsReadOnlyArray() }, c, new ExecutionStatus());
    }

    /// <summary>
    /// DeleteFiles is true, so the record's file on disk goes as well; the video test checks that
    /// the copied MP4 is gone.
    /// </summary>
    private sealed class Delete(IMediaProvider media, IMediaContext mediaContext, ICommandContext context) : DeleteRecordsCommand(media, mediaContext, context)
    {
        public Task<CommandResult> Run(IRecord record, ICaseContext c) =>
            ExecuteOverride(new DeleteRecordsCommandParameter { Records = record.AsReadOnlyArrayOf(), DeleteFiles = true }, c, new ExecutionStatus());
    }

    /// <summary>
    /// Remaps the files of one record, here a deposition, whose child segments are the ones
    /// remapped.
    /// </summary>
    private sealed class Remap(Func<ICaseContext, IRemapMediaFilesViewModel> factory, ITranscriptToolkit toolkit, IMediaContext media, ICommandContext context)
        : RemapMediaFilesCommand(factory, toolkit, media, context)
    {
        public Task<CommandResult> Run(IRecord record, ICaseContext c) => ExecuteOverride(new RecordCommandParameter { Records = record.AsReadOnlyArrayOf() }, c, new ExecutionStatus());
    }

    /// <summary>
    /// Optimizes a single record's media; the optimizer is created through the factory when the
    /// command needs it.
    /// </summary>
    private sealed class Optimize(Func<IOptimizeMediaViewModel> dialog, Func<IPdfOptimizer> optimizer, IMediaContext media, ICommandContext context)
        : OptimizeMediaCommand(dialog, optimizer, media, context)
    {
        public Task<CommandResult> Run(IRecord record, ICaseContext c) => ExecuteOverride(new RecordCommandParameter { Records = record.AsReadOnlyArrayOf() }, c, new ExecutionStatus());
    }

    /// <summary>
    /// Passes the caller's RegisterMediaParameter through unchanged.
    /// </summary>
    private sealed class AddMedia(Func<ICaseContext, IMediaRegistrationViewModel> factory, Lazy<IDataContext> data, ICommandContext context)
        : RegisterMediaCommand(factory, data, context)
    {
        public Task<CommandResult> Run(RegisterMediaParameter p, ICaseContext c) => ExecuteOverride(p, c, new ExecutionStatus());
    }

    /// <summary>
    /// DispatchProxy.Create returns an instance of FileNavigation that implements
    /// INavigationService. The cast exposes Chosen, Answer and Messages to the tests.
    /// </summary>
    private readonly FileNavigation _navigation = (FileNavigation)DispatchProxy.Create(typeof(INavigationService), typeof(FileNavigation));
    private readonly CoreApp _app;

    public RecordEditJobsTests()
    {
        _app = new CoreApp(builder =>
        {
            builder.Register(new[] { typeof(FFprobe).Assembly }.AsReadOnlyArray());
            // SingleInstance makes one ShellMediaProvider serve all four media interfaces.
            builder.RegisterType<FFmpegTests.ShellMediaProvider>().As<IMediaProvider>().As<IDrawingProvider>().As<IDocumentProvider>().As<IAudiovisualProvider>().SingleInstance();
            // With PreserveExistingDefaults these throwing registrations stay behind any other
            // registration of the same interface. Resolving one throws NotSupportedException
            // naming the interface.
            foreach (var absent in new[] { typeof(IImageablePdfPage), typeof(IImageablePdfDocument), typeof(IWordDocument), typeof(IBackgroundPresentationHost) })
                builder.Register<object>(_ => throw new NotSupportedException(absent.Name)).As(absent).PreserveExistingDefaults();
            // ExternallyOwned keeps the container from disposing the proxy when the app is
            // disposed.
            builder.RegisterInstance((INavigationService)_navigation).ExternallyOwned();
            // Registering the command subclasses lets _app.Get build them with their constructor
            // arguments.
            builder.RegisterType<Edit>();
            builder.RegisterType<Delete>();
            builder.RegisterType<Remap>();
            builder.RegisterType<Optimize>();
            builder.RegisterType<AddMedia>();
        });
        // The user's answers are the app's, as the job tests give them.
        _navigation.Answer = dialog => _app.Navigation.Answer?.Invoke(dialog);
        // Message boxes created for CreateMessageDialog calls with a null first argument come from
        // the app's own factory, so Answer sees the same view-model type.
        _navigation.Messages = _app.Get<Func<IMessageBoxViewModel>>();
        // Each program is a symbolic link to /usr/bin, placed in the subfolder the program looks
        // in. The qpdf folder name carries the platform's architecture name.
        var install = Path.Combine(_app.Folder, "install");
        foreach (var (folder, program) in new[] { ("ffmpeg", "ffmpeg"), ("ffmpeg", "ffprobe"), ("qpdf-" + Globals.Platform.Runtime.GetArchitectureName(), "qpdf") })
            File.CreateSymbolicLink(Path.Combine(Directory.CreateDirectory(Path.Combine(install, folder)).FullName, program), "/usr/bin/" + program);
        ((Paths)_app.Get<IPaths>()).InstallFolder = install;
    }

    public void Dispose() => _app.Dispose();

    [Fact]
    public async Task EditRecordKeepsTheDeponentsLastNameFirst()
    {
        // ImportTranscript gives a deposition whose deponent is John Doe, as the later assertion
        // on the shown names expects.
        using var held = await _app.OpenNewCase("Smith v Jones");
        var (depo, _) = await CaseJobsTests.ImportTranscript(_app, held);
        string[]? shown = null;
        // The answer first records the names the dialog shows, then changes the first name to
        // "Jon" in one tuple assignment before Accept closes the dialog.
        _app.Navigation.Answer = dialog => dialog is EditRecordViewModel edit
            ? Accept(edit, () => (shown, edit.DeponentFirstName) = ([edit.DeponentFirstName!, edit.DeponentLastName!], "Jon")) : null;

        Assert.True((await _app.Get<Edit>().Run([depo], held)).IsCompleted);

        Assert.Equal(["John", "Doe"], shown);
        // The stored deponent is last name first: first name "Jon" and last name "Doe" become
        // "Doe, Jon".
        Assert.Equal("Doe, Jon", (await held.Repository.Read(r => r.Select<Transcript>())).Single().Deponent);
    }

    [Fact]
    public async Task ADocumentAndAVideoAreRenamedTogetherAndTheVideoIsDeletedWithItsFile()
    {
        using var held = await _app.OpenNewCase("Smith v Jones");
        var (pdf, video) = await AddPdfAndVideo(held);
        // The copied MP4's path is captured now, because the delete below removes both the record
        // and the file.
        var mp4 = Assert.Single(Directory.GetFiles(held.CasePaths.CaseFolder, "Scene.mp4", SearchOption.AllDirectories));
        // Format mode with text "Exhibit " numbers the two selected records, giving "Exhibit 1"
        // and "Exhibit 2". Any message box, including the delete confirmation, is answered Yes.
        _app.Navigation.Answer = dialog => dialog is BatchEditViewModel batch
            ? Accept(batch, () => (batch.SelectedEditMode, batch.FormatText) = (batch.EditModes.Single(m => m.Value == BatchEditMode.Format), "Exhibit "))
            : dialog is IMessageBoxViewModel ? DialogResult.Yes : null;

        Assert.True((await _app.Get<Edit>().Run([pdf, video], held)).IsCompleted);
        // Order() makes the check independent of the order in which the repository returns
        // records.
        Assert.Equal(["Exhibit 1", "Exhibit 2"], (await held.Repository.Read(r => r.Select<IL1Media>())).Select(m => m.Name).Order());
        Assert.True((await _app.Get<Delete>().Run(video, held)).IsCompleted);

        Assert.Empty(await held.Repository.Read(r => r.Select<Audiovisual>()));
        Assert.False(File.Exists(mp4));
    }

    [Fact]
    public async Task RemappingAMovedSegmentRemapsTheOthersFoundInItsFolder()
    {
        using var held = await _app.OpenNewCase("Smith v Jones");
        var depo = await ImportTwoVideoTranscript(held);
        // NewCaseCommand makes the case's media folders.
        Directory.CreateDirectory(Path.Combine(held.CasePaths.CaseFolder, Constants.DefaultSynchedVideosFolder));
        var moved = Directory.CreateDirectory(Path.Combine(_app.Folder, "moved")).FullName;
        foreach (var name in new[] { "doe1.mpg", "doe2.mpg" })
            File.WriteAllText(Path.Combine(moved, name), name);
        // Only doe1.mpg is picked; the remap is expected to find doe2.mpg in the same folder by
        // itself.
        _navigation.Chosen = Path.Combine(moved, "doe1.mpg");
        // BrowseToFile opens the file dialog, which FileNavigation answers with Chosen. Wait
        // blocks inside the answer until the browse finishes.
        _app.Navigation.Answer = dialog => dialog is RemapMediaFilesViewModel remap ? Accept(remap, () => remap.RemappedMediaFiles[0].BrowseToFile().Wait())
            : dialog is IMessageBoxViewModel ? DialogResult.Yes : null;

        Assert.True((await _app.Get<Remap>().Run(depo, held)).IsCompleted);

        var segments = await held.Repository.Read(r => depo.GetChildren(r));
        Assert.Equal(2, segments.Count);
        // Each moved file holds its own name as text, so reading a segment's resolved path and
        // getting its filename proves each segment points at its own file.
        Assert.All(segments, s => Assert.Equal(s.Filename, File.ReadAllText(s.GetAbsoluteFilePath())));
    }

    [Fact]
    public async Task OptimizingAPdfRunsQpdfAndKeepsItsPages()
    {
        using var held = await _app.OpenNewCase("Smith v Jones");
        var (pdf, _) = await AddPdfAndVideo(held);
        // The optimize dialog is accepted by returning Yes without walking it through Accept.
        _app.Navigation.Answer = dialog => dialog is IOptimizeMediaViewModel ? DialogResult.Yes : null;

        Assert.True((await _app.Get<Optimize>().Run(pdf, held)).IsCompleted);

        // qpdf linearizes it: the first object says so.
        Assert.Contains("/Linearized", File.ReadAllText(pdf.GetAbsoluteFilePath())[..1000]);
        // PdfPig reads the optimized file back; it must still have the 3 pages AddPdfAndVideo
        // wrote.
        using var optimized = UglyToad.PdfPig.PdfDocument.Open(pdf.GetAbsoluteFilePath());
        Assert.Equal(3, optimized.NumberOfPages);
    }

    /// <summary>The user accepts a dialog: it appears, the user fills it in, then it closes with Yes (or the button given) when its checks pass.</summary>
    internal static DialogResult Accept(IDialogViewModel dialog, Action user, DialogResult button = DialogResult.Yes)
    {
        // The view lifecycle runs before the user's input, in the order attached, appearing,
        // appeared.
        dialog.ViewAttached(new object());
        dialog.ViewAppearing();
        dialog.ViewAppeared();
        user();
        // TryClose returns false when the dialog's checks fail. The result is then Cancel, so the
        // command sees a cancelled dialog rather than the button.
        return dialog.TryClose(button).Result ? button : DialogResult.Cancel;
    }

    /// <summary>A 3-page PDF and a 2-second MP4 brought in by Add Media (RegisterMediaCommand) behind its licence gate.</summary>
    private async Task<(Document Pdf, Audiovisual Video)> AddPdfAndVideo(ICaseContext held)
    {
        // Default settings are loaded before Add Media runs.
        await _app.Get<IAppSettings>().LoadDefaults();
        var media = Directory.CreateDirectory(Path.Combine(_app.Folder, "media")).FullName;
        // SkiaSharp writes three Letter-size pages, each with a rectangle of a slightly different
        // width.
        using (var stream = File.Create(Path.Combine(media, "Contract.pdf")))
        using (var pdf = SKDocument.CreatePdf(stream))
            for (var i = 0; i < 3; i++) { pdf.BeginPage(612, 792).DrawRect(72, 72, 100 + i, 50, new SKPaint()); pdf.EndPage(); }
        // ffmpeg renders a 2-second, 160x120, 10 fps test pattern in yuv420p. WaitForExit ensures
        // the file is complete before Add Media reads the folder.
        Process.Start("/usr/bin/ffmpeg", $"-loglevel error -f lavfi -i testsrc=duration=2:size=160x120:rate=10 -pix_fmt yuv420p {Path.Combine(media, "Scene.mp4")}")!.WaitForExit();
        _app.Navigation.Answer = dialog => dialog is IMediaRegistrationViewModel ? DialogResult.Yes : null;
        // Every file in the media folder is registered, here the PDF and the MP4.
        Assert.True((await _app.Get<AddMedia>().Run(new RegisterMediaParameter(Directory.GetFiles(media).AsReadOnlyArray()), held)).IsCompleted);
        var added = await held.Repository.Read(r => r.Select<IL1Media>());
        return (added.OfType<Document>().Single(), added.OfType<Audiovisual>().Single());
    }

    /// <summary>A synced transcript whose deposition has two videos, doe1.mpg and doe2.mpg, imported as ImportCommand imports it.</summary>
    private async Task<Deposition> ImportTwoVideoTranscript(ICaseContext held)
    {
        // The tuple's first three elements make the assignments in order, and Item4 returns Yes as
        // the dialog's answer.
        _app.Navigation.Answer = dialog => dialog is IEditTranscriptInfoViewModel info
            ? (info.IsNonDepoTranscript = false, info.DeponentFirstName = "John", info.DeponentLastName = "Doe", DialogResult.Yes).Item4 : null;
        var path = Path.Combine(_app.Folder, "doe.xml");
        // Each video v gets a depoVideo element with one synced line on page 7, line v. That gives
        // doe1.mpg and doe2.mpg with one line each.
        File.WriteAllLines(path, ["<oblaRo><deposition mediaId=\"DoeJohn\" depoLastName=\"Doe\" depoFirstName=\"John\" linesPerPage=\"25\">",
            .. new[] { 1, 2 }.SelectMany(v => new[] { $"<depoVideo filename=\"doe{v}.mpg\" ID=\"{v}\" startTime=\"0\" stopTime=\"2\" firstPGLN=\"70{v}\" lastPGLN=\"70{v}\">",
                $"<depoLine prefix=\"Q\" text=\"Question {v}?\" page=\"7\" line=\"{v}\" videoID=\"{v}\" videoStart=\"0\" videoStop=\"2\" isSynched=\"yes\" />", "</depoVideo>" }),
            "</deposition></oblaRo>"]);
        // The import runs with a clone of the app's import settings, against the held case.
        var import = _app.Get<Func<ImportSettings, ICaseContext, IImportContext>>()(_app.Get<IAppSettings>().Import.Clone(true), held);
        await import.Import(import.CreateImports(ImportFormat.Transcripts, new[] { path }.AsReadOnlyArray(), null), new ExecutionStatus());
        return Assert.Single(await held.Repository.Read(r => r.Select<Deposition>()));
    }
}
