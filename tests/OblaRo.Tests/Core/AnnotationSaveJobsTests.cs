/*
 * Runs the annotation and clip save commands on a media app whose canvas renderer and presentation
 * host are DispatchProxy objects, then checks the records and files they leave. ViewerApp must
 * come first: it opens a case and adds a blank PNG and a short ffmpeg video to its notebooks.
 * ShowAndDraw then puts a record in the viewer and can add a highlight to the active drawing. The
 * command subclasses save that drawing by calling ExecuteOverride directly. The tests follow the
 * saved work through closing and reopening the case, into a clip file, and through a notebook
 * package imported into a second app.
 */
using System.Diagnostics;
using System.Reflection;
using Autofac;
using OblaRo.Commands;
using OblaRo.Commands.Presentation;
using OblaRo.Data;
using OblaRo.Drawing;
using OblaRo.Drawing.Annotations;
using OblaRo.IO.Export;
using OblaRo.IO.Import;
using OblaRo.Examples.McpHost;
using OblaRo.Models;
using OblaRo.Services;
using OblaRo.Settings;
using OblaRo.Spatial;
using OblaRo.Threading;
using OblaRo.ViewModels.Presentation;
using SkiaSharp;

namespace OblaRo.Tests.Core;

/// <summary>
/// Save Annotations (Ctrl+S) and Save Clip on what the viewer shows, drawn on as the diagnostics monkey draws, the commands
/// run behind their licence gate.
/// </summary>
[Collection(nameof(RecordLoading))]
public class AnnotationSaveJobsTests
{
    /// <summary>The shell's presentation host, which draws on screen: here one that has composed nothing.</summary>
    public class IdleHost : ConsoleShell.Absent
    {
        /// <summary>
        /// DispatchProxy sends every interface call here; the State getter answers with an empty
        /// composition state, and all other members go to ConsoleShell.Absent's own handling.
        /// </summary>
        protected override object? Invoke(MethodInfo? method, object?[]? args) =>
            method!.Name == "get_State" ? OblaRo.Graphics.Composition.CompositionState.Empty : base.Invoke(method, args);
    }

    /// <summary>
    /// Exists to call ExecuteOverride, the step behind the command's licence gate, directly with
    /// the given viewer and case and a new ExecutionStatus; SaveClip below does the same for
    /// SaveClipCommand.
    /// </summary>
    internal sealed class SaveAnnotations(ICommandContext context) : SaveTreatmentCommand(context)
    {
        public Task<CommandResult> Run(IPresentationViewModel viewer, ICaseContext held) => ExecuteOverride(viewer, held, new ExecutionStatus());
    }

    internal sealed class SaveClip(ICommandContext context) : SaveClipCommand(context)
    {
        public Task<CommandResult> Run(IPresentationViewModel viewer, ICaseContext held) => ExecuteOverride(viewer, held, new ExecutionStatus());
    }

    /// <summary>The media app with the shell's presentation thread and an idle host and canvas renderer; a case holding exhibit PX1 (an image) and a video, Scene.</summary>
    internal static async Task<(CoreApp App, ICaseContext Held)> ViewerApp(Action<ContainerBuilder>? addToShell = null)
    {
        var app = await RecordLoadingTests.MediaApp(shell =>
        {
            shell.RegisterType<NavigationJobsTests.ShellPresentationThread>().As<IPresentationDispatcher>().SingleInstance();
            // ExternallyOwned keeps Autofac from disposing these proxies when the container is
            // disposed.
            shell.Register(_ => DispatchProxy.Create<ICanvasRenderer, ConsoleShell.Absent>()).ExternallyOwned();
            shell.Register(_ => DispatchProxy.Create<Presentation.Composition.IPresentationHost, IdleHost>()).ExternallyOwned();
            addToShell?.Invoke(shell);
        });
        var held = await app.OpenNewCase("Smith v Jones");
        var media = Directory.CreateDirectory(Path.Combine(app.Folder, "media")).FullName;
        // A blank 640 by 480 bitmap, saved as PNG, becomes exhibit PX1, whose first page the tests
        // later find by the media id PX1.1.
        using (var bitmap = new SKBitmap(640, 480))
            File.WriteAllBytes(Path.Combine(media, "PX1.png"), bitmap.Encode(SKEncodedImageFormat.Png, 100).ToArray());
        // ffmpeg's lavfi test source writes a two-second, 160 by 120 video at 10 frames a second,
        // needing ffmpeg at /usr/bin/ffmpeg; waiting for the process means the file is finished
        // before it is added.
        Process.Start("/usr/bin/ffmpeg", $"-loglevel error -f lavfi -i testsrc=duration=2:size=160x120:rate=10 -pix_fmt yuv420p {Path.Combine(media, "Scene.mp4")}")!.WaitForExit();
        Assert.True((await RecordLoadingTests.AddMediaToNotebooks(app, held, media)).IsCompleted);
        return (app, held);
    }

    /// <summary>The record shown in the viewer, a highlight drawn on it; gives the drawing.</summary>
    internal static async Task<MediaDrawing> ShowAndDraw(CoreApp app, IMediaRecord record, Extent? highlight)
    {
        var viewer = app.Get<IPresentationContext>().Viewer;
        await viewer.Content.ShowMedia(record);
        // The record must open as a MediaDrawing in the active pane, or the test fails before
        // anything is drawn.
        var drawing = Assert.IsAssignableFrom<MediaDrawing>(viewer.ActiveCanvas.MediaContainer.ActivePane.ActiveMedia);
        if (highlight is { } bounds)
        {
            var annotation = new HighlightAnnotation(bounds);
            // Copying the highlight tool settings gives the annotation the look the highlight tool
            // would give it.
            app.Get<IAppSettings>().Presentation.ToolSettings.HighlightSettings.CopyTo(annotation);
            drawing.Children.Add(annotation);
        }
        return drawing;
    }

    [Fact]
    public async Task AHighlightDrawnOnAPageIsSavedUnderTheCasesTreatmentsAndDrawnAgainWhenTheCaseIsReopened()
    {
        var (app, held) = await ViewerApp();
        using var _ = app;
        var folder = held.CasePaths.CaseFolder;
        // This first hold ends before the case is closed and reopened.
        using (held)
        {
            var page = Assert.IsType<Page>(Assert.Single(await held.Repository.Read(r => r.FindByMediaId("PX1.1"))));
            await ShowAndDraw(app, page, new Extent(10, 10, 100, 40));

            Assert.True((await new SaveAnnotations(app.Get<ICommandContext>()).Run(app.Get<IPresentationContext>().Viewer, held)).IsCompleted);
        }
        var cases = app.Get<ICaseProvider>();
        await cases.CloseCase();
        Assert.True(await cases.OpenCase(folder, ExecutionStatus.None));
        // TryHold reassigns held to a hold on the reopened case, which the second block releases.
        Assert.True(cases.TryHold(out held));

        using (held)
        {
            var saved = Assert.IsType<Treatment>(Assert.Single(await held.Repository.Read(r => r.Select<Treatment>())));
            Assert.True(File.Exists(Path.Combine(folder, "_treatments", "1", "1", saved.Filename)));
            // No highlight is passed here, so any annotation on the drawing comes from the saved
            // treatment.
            var drawing = await ShowAndDraw(app, saved, null);
            var highlight = Assert.IsType<HighlightAnnotation>(Assert.Single(drawing.Children));
            Assert.Equal(new Extent(10, 10, 100, 40), highlight.Bounds);
        }
    }

    [Fact]
    public async Task AClipSavedWithADrawingKeepsItsFile()
    {
        var (app, held) = await ViewerApp();
        using var _ = app;
        using var __ = held;
        var segment = Assert.IsType<AudiovisualSegment>(Assert.Single(await held.Repository.Read(r => r.FindByMediaId("Scene.1"))));
        await ShowAndDraw(app, segment, new Extent(10, 10, 50, 20));
        var viewer = app.Get<IPresentationContext>().Viewer;
        (viewer.TuningModel.ClipStartTime, viewer.TuningModel.ClipStopTime) = (TimeSpan.Zero, TimeSpan.FromSeconds(1));

        // The clip is the first second of the two-second video, set on the tuning model before the
        // command runs.
        Assert.True((await new SaveClip(app.Get<ICommandContext>()).Run(viewer, held)).IsCompleted);

        var clip = Assert.Single(await held.Repository.Read(r => r.Select<Clip>()));
        // The clip's file must exist under the case's _treatments tree even though a drawing was
        // made on the segment before saving.
        Assert.True(File.Exists(Path.Combine(held.CasePaths.CaseFolder, "_treatments", "2", "2", clip.Filename)));
    }

    [Fact]
    public async Task ANotebookHoldingTheAnnotatedPageBringsItsAnnotationToANewCaseAsAPackage()
    {
        var (app, held) = await ViewerApp();
        using var _ = app;
        string package;
        using (held)
        {
            var page = Assert.IsType<Page>(Assert.Single(await held.Repository.Read(r => r.FindByMediaId("PX1.1"))));
            await ShowAndDraw(app, page, new Extent(10, 10, 100, 40));
            Assert.True((await new SaveAnnotations(app.Get<ICommandContext>()).Run(app.Get<IPresentationContext>().Viewer, held)).IsCompleted);
            var settings = app.Get<IAppSettings>().Export;
            (settings.IncludeDocumentsInNotebooks, settings.IncludeAudiovisualsInNotebooks, settings.IncludeAnnotationsInNotebooks) = (true, true, true);
            // The media import filled one notebook; with documents, audiovisuals and annotations
            // all included, its package export must yield exactly one file.
            var notebook = Assert.Single(await held.Repository.Read(r => r.FindNotebooks(null!)));
            package = Assert.Single(await CaseJobsTests.Export(app, held, ExportFormat.NotebooksAsPackage, notebook));
        }

        // A second app and case, without the viewer registrations, receive the package.
        using var into = await RecordLoadingTests.MediaApp();
        using var target = await into.OpenNewCase("Smith v Roe");
        Assert.Empty(await PackageJobsTests.Import(into, target, ImportFormat.AnyAsPackage, package));

        // The annotation arrives as a Treatment with media id PX1.1.1 beside the imported page,
        // and its file must exist and name the Highlight annotation in its text.
        var annotation = Assert.IsType<Treatment>(Assert.Single(await target.Repository.Read(r => r.FindByMediaId("PX1.1.1"))));
        Assert.True(annotation.TryFindExistingMediaPath(out var file));
        Assert.Contains("Highlight", File.ReadAllText(file));
    }
}
