/*
 * Turns, scrolls and draws on a page in the viewer of the Windows edition, built by
 * ViewerCompositionJobsTests.WindowsApp. Viewer opens that app and attaches a view to the viewer.
 * It shows page Contract.1 from the media tree and hands the job the media visual. Afterwards it
 * disposes the case and the app and re-initializes Globals with the shell SKU. Drawn waits until
 * the composition has laid the media out in the state a test expects, then reads the media's box
 * and the pane. The small command subclasses reach each command's protected ExecuteOverride, so a
 * test runs it against a given viewer and case.
 */
using OblaRo.Commands;
using OblaRo.Commands.Presentation;
using OblaRo.Data;
using OblaRo.Graphics;
using OblaRo.Models;
using OblaRo.Presentation;
using OblaRo.Services;
using OblaRo.Spatial;
using OblaRo.Threading;
using OblaRo.ViewModels.Presentation;

namespace OblaRo.Tests.Core;

/// <summary>
/// A page in the viewer as the Windows program shows it (its edition, see <see cref="ViewerCompositionJobsTests"/>): turned,
/// scrolled, and a drawing on it undone and redone, read from the viewer's layout and composition.
/// </summary>
[Collection(nameof(RecordLoading))]
public sealed class ViewerPageViewJobsTests
{
    /// <summary>
    /// Each subclass below calls its command's protected ExecuteOverride with a fresh
    /// ExecutionStatus.
    /// </summary>
    sealed class RotateRight(ICommandContext c) : RotateRightCommand(c)
    {
        public Task<CommandResult> Run(IPresentationViewModel v, ICaseContext held) => ExecuteOverride(v, held, new ExecutionStatus());
    }

    sealed class ScrollDown(ICommandContext c) : ScrollDownCommand(c)
    {
        public Task<CommandResult> Run(IPresentationViewModel v, ICaseContext held) => ExecuteOverride(v, held, new ExecutionStatus());
    }

    sealed class ScrollUp(ICommandContext c) : ScrollUpCommand(c)
    {
        public Task<CommandResult> Run(IPresentationViewModel v, ICaseContext held) => ExecuteOverride(v, held, new ExecutionStatus());
    }

    /// <summary>The Windows program's viewer showing the letter page Contract.1 from the media tree.</summary>
    static async Task Viewer(Func<CoreApp, ICaseContext, IPresentationViewModel, Visual, Task> job)
    {
        var (app, held) = await ViewerCompositionJobsTests.WindowsApp();
        try
        {
            var viewer = app.Get<IPresentationContext>().Viewer;
            // The viewer is told a view is attached before any media is shown in it.
            viewer.ViewAttached(new object());
            // Exactly one record must carry the media id Contract.1, and it must be a Page.
            var page = Assert.IsType<Page>(Assert.Single(await held.Repository.Read(r => r.FindByMediaId("Contract.1"))));
            await job(app, held, viewer, await ViewerCompositionJobsTests.ShowFromMediaTree(app, page));
        }
        finally
        {
            held.Dispose();
            app.Dispose();
            // Runs even if the job fails, so later tests start from Globals initialized with the
            // shell SKU.
            Globals.Init(new AppJobsTests.ShellSku(), true);
        }
    }

    /// <summary>Where the viewer draws its media once it has laid it out as <paramref name="shown"/> says, and its pane.</summary>
    static async Task<(Extent Shown, Extent Pane)> Drawn(IPresentationViewModel viewer, Func<Visual, bool> shown)
    {
        Visual? media = null;
        // The predicate assigns media as it looks. It waits for a media visual that passes shown
        // and already has a layout result in the current frame, so the box measured belongs to
        // that layout.
        await ViewActionJobsTests.Until(() => viewer.ContentHost.State is var state && (media = state.Composition.Root.FindFirstVisual(v => v.IsMedia())) is { } now
                                              && shown(now) && state.Frame.LayoutResults.ContainsKey(now.Id));
        // Only the media's box and the pane are kept from CompositionPlaybackJobsTests.Drawn.
        var (_, _, box, pane) = CompositionPlaybackJobsTests.Drawn(viewer, media!);
        return (box, pane);
    }

    [Fact]
    public Task APageTurnedRightIsCentredAndWholeInTheViewer() => Viewer(async (app, held, viewer, media) =>
    {
        Assert.True((await new RotateRight(app.Get<ICommandContext>()).Run(viewer, held)).IsCompleted);
        // Waits until the media's rotation is tipped, that is, turned to lie on its side.
        var (shown, pane) = await Drawn(viewer, v => ContentRotation.IsTipped(ContentRotation.GetRotation(v)));
        Assert.Equal(pane.Height, shown.Height, 0.5f);
        // Turned, the shown box's width over its height must be 792/612, within 0.01.
        Assert.Equal(792f / 612f, shown.Width / shown.Height, 0.01f);
        Assert.Equal(pane.Top, shown.Top, 0.5f);
        // Centring puts the spare width evenly on both sides: left equals the pane's left plus
        // half of the pane's width minus the shown width.
        Assert.Equal(pane.Left + (pane.Width - shown.Width) / 2, shown.Left, 0.5f);
    });

    [Fact]
    public Task ScrollDownOnAFullWidthPageShowsItsBottomAtTheViewersBottomAndScrollUpItsTopAtTheTop() => Viewer(async (app, held, viewer, media) =>
    {
        var context = app.Get<ICommandContext>();
        Assert.True((await new ViewerCompositionJobsTests.FullWidth(context).Run(viewer, held)).IsCompleted);
        // Full width first lays the page out aligned to the top before any scrolling.
        await Drawn(viewer, v => v.Layout is Layout.Fit { VerticalAlign: VerticalAlign.Top });
        Assert.True((await new ScrollDown(context).Run(viewer, held)).IsCompleted);
        // After ScrollDown, the visible range starts past the page's middle, and the page's bottom
        // meets the pane's bottom.
        var (shown, pane) = await Drawn(viewer, v => v.Layout is Layout.Fit { FitRange.NormalizedViewBounds.Top: > 0.5f });
        Assert.Equal(pane.Width, shown.Width, 0.5f);
        Assert.Equal(pane.Bottom, shown.Bottom, 0.5f);
        Assert.True((await new ScrollUp(context).Run(viewer, held)).IsCompleted);
        (shown, pane) = await Drawn(viewer, v => v.Layout is Layout.Fit { FitRange.NormalizedViewBounds.Top: 0 });
        Assert.Equal(pane.Width, shown.Width, 0.5f);
        Assert.Equal(pane.Top, shown.Top, 0.5f);
    });

    [Fact]
    public Task ARectangleDrawnOnAPageIsTakenBackByUndoAndBroughtBackByRedoAndThenSaved() => Viewer(async (app, held, viewer, media) =>
    {
        var context = app.Get<ICommandContext>();
        // Taken from the current frame's layout of the media, so At maps fractions of the page to
        // surface points. For example, At(0.2f, 0.4f) is 20% across and 40% down the shown page.
        var shown = viewer.ContentHost.State.Frame.LayoutResults[media.Id].SurfaceBounds;
        Point At(float x, float y) => new(shown.Left + x * shown.Width, shown.Top + y * shown.Height);
        // The rectangle tool is chosen first, so the drag draws a rectangle.
        Assert.True((await new ViewerCompositionJobsTests.Rectangle(context).Run(held)).IsCompleted);
        await new ViewerCompositionJobsTests.Mouse(viewer.ContentHost).Drag(At(0.2f, 0.4f), At(0.7f, 0.6f));
        await ViewActionJobsTests.Until(() => ViewerCompositionJobsTests.Annotations(viewer).Count == 1);

        // CanUndo may turn true only after the annotation appears, so it is waited on as well.
        await ViewActionJobsTests.Until(() => viewer.CanUndo);
        await viewer.Undo();
        await ViewActionJobsTests.Until(() => ViewerCompositionJobsTests.Annotations(viewer).Count == 0);
        Assert.True(viewer.CanRedo);
        await viewer.Redo();
        await ViewActionJobsTests.Until(() => ViewerCompositionJobsTests.Annotations(viewer).Count == 1);

        // Saving stores the drawing as the case's only Treatment, and its media file's text names
        // the Rectangle.
        Assert.True((await new PresentationToolbarJobsTests.Save(context).Run(viewer, held)).IsCompleted);
        var saved = Assert.Single(await held.Repository.Read(r => r.Select<Treatment>()));
        Assert.True(saved.TryFindExistingMediaPath(out var file));
        Assert.Contains("Rectangle", File.ReadAllText(file));
    });
}
