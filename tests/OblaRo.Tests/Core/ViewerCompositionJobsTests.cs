/*
 * Drives the viewer as the Windows program does, end to end. WindowsApp starts the core with the
 * program's edition, a host that renders with Skia into memory, and a case holding media;
 * ShowFromMediaTree selects a record and waits until the composition has laid it out; Mouse posts
 * pointer actions to the host and waits for it to draw them. Small subclasses expose the tool
 * commands' protected execute and can-execute overrides so the tests can call them directly.
 * Globals.Init is process-wide, so every test puts the shell edition back in its finally block.
 */
using System.Reflection;
using Autofac;
using OblaRo.Collections;
using OblaRo.Commands;
using OblaRo.Commands.Annotations;
using OblaRo.Commands.Presentation;
using OblaRo.Data;
using OblaRo.Drawing;
using OblaRo.Drawing.Annotations;
using OblaRo.Graphics;
using OblaRo.Graphics.Composition;
using OblaRo.Graphics.Interaction;
using OblaRo.Graphics.Rendering;
using OblaRo.Messaging;
using OblaRo.Models;
using OblaRo.Presentation;
using OblaRo.Presentation.Composition;
using OblaRo.Presentation.Interaction;
using OblaRo.Presentation.Media;
using OblaRo.Services;
using OblaRo.Settings;
using OblaRo.Spatial;
using OblaRo.Threading;
using OblaRo.ViewModels.Presentation;
using Composition = OblaRo.Graphics.Composition.Composition;

namespace OblaRo.Tests.Core;

/// <summary>
/// The viewer as the Windows program runs it: the core started with the program's edition (its SkuInfo), pages shown from
/// the media tree into the viewer's composition, and the mouse posted to the viewer's host as its CompositionElement posts
/// it; the commands run behind their licence gate.
/// </summary>
[Collection(nameof(RecordLoading))]
public sealed class ViewerCompositionJobsTests
{
    /// <summary>The program's PresentationHost, drawing with Skia into memory in place of its OpenGL window.</summary>
    sealed class ScreenHost(IPresentationComposer composer, IPresentationInteractionController interaction, IPresentationBindingContext bindings)
        : RenderLoopHost<ISkiaFrameContext>(new SkiaRenderTarget(), new SkiaRenderer(SynchronousDispatcher.Default), interaction, bindings), IPresentationHost
    {
        /// <summary>
        /// Composer and InteractionController return the constructor's arguments, which
        /// IPresentationHost requires.
        /// </summary>
        public IPresentationComposer Composer => composer;
        public IPresentationInteractionController InteractionController => interaction;
        /// <summary>
        /// Hides the base property so the base loop's render target is reachable through the
        /// interface.
        /// </summary>
        public new IRenderTarget RenderTarget => base.RenderTarget;
        public bool ShowsPresentationBackground { get; set; }
        /// <summary>
        /// Before the base loop takes a composition, it is given the pane inset and a presentation
        /// background shown only when ShowsPresentationBackground is set, which is false by
        /// default.
        /// </summary>
        public override Composition Attach(Composition composition, AttachMode mode = AttachMode.Default) =>
            base.Attach(composer.WithPaneInset(composition).WithPresentationBackgroundVisibility(ShowsPresentationBackground), mode);
    }

    /// <summary>The viewer's CompositionElement under the mouse: each action posted to the host, in the host's surface, and drawn by its loop.</summary>
    internal sealed class Mouse(IPresentationHost host)
    {
        /// <summary>
        /// One id is taken per mouse, so every action it posts carries the same source.
        /// </summary>
        readonly Id<InteractionSource> _source = Id<InteractionSource>.NextId();

        /// <summary>
        /// Reads the host's pass count before posting, then waits until it has risen by at least
        /// two: a count of 10 waits for 12, so the action is handled and drawn before the next
        /// step.
        /// </summary>
        async Task Post(Point at, bool left, bool right, PointerButton changed = PointerButton.None, int clicks = 0)
        {
            var pass = host.Stats.Total;
            host.Post(new PointerActionMessage(new PointerAction(at, left, false, right, changed, clicks) { Source = _source }));
            await Until(() => host.Stats.Total > pass + 1);
        }

        /// <summary>
        /// A drag is four actions: a hover at the start, a left press with one click, a move with
        /// the button held, and a release at the end, which clears left but names Left as the
        /// changed button.
        /// </summary>
        public async Task Drag(Point from, Point to)
        {
            await Post(from, false, false);
            await Post(from, true, false, PointerButton.Left, 1);
            await Post(to, true, false);
            await Post(to, false, false, PointerButton.Left, 1);
        }

        /// <summary>
        /// A hover, then a right press and a right release, all at the same point.
        /// </summary>
        public async Task RightClick(Point at)
        {
            await Post(at, false, false);
            await Post(at, false, true, PointerButton.Right, 1);
            await Post(at, false, false, PointerButton.Right, 1);
        }
    }

    /// <summary>
    /// Runs the rectangle tool's ExecuteOverride directly, with a fresh ExecutionStatus, for the
    /// given case.
    /// </summary>
    internal sealed class Rectangle(ICommandContext c) : RectangleToolCommand(c)
    {
        public Task<CommandResult> Run(ICaseContext held) => ExecuteOverride(held, new ExecutionStatus());
    }

    sealed class Select(ICommandContext c) : SelectToolCommand(c)
    {
        public Task<CommandResult> Run(ICaseContext held) => ExecuteOverride(held, new ExecutionStatus());
    }

    /// <summary>
    /// CanRun and Run pass the viewer and case to the protected CanExecuteOverride and
    /// ExecuteOverride.
    /// </summary>
    sealed class EraseAll(ICommandContext c) : EraseAllCommand(c)
    {
        public bool CanRun(IPresentationViewModel v, ICaseContext held) => CanExecuteOverride(v, held);
        public Task<CommandResult> Run(IPresentationViewModel v, ICaseContext held) => ExecuteOverride(v, held, new ExecutionStatus());
    }

    /// <summary>
    /// Exposes the same two protected overrides for the Full Width at Top zoom.
    /// </summary>
    internal sealed class FullWidth(ICommandContext c) : ZoomFullWidthAtTopCommand(c)
    {
        public bool CanRun(IPresentationViewModel v, ICaseContext held) => CanExecuteOverride(v, held);
        public Task<CommandResult> Run(IPresentationViewModel v, ICaseContext held) => ExecuteOverride(v, held, new ExecutionStatus());
    }

    /// <summary>The shell's navigation: its presentation is the core's presentation context, as the program's navigation gives it, and its media bar shows no tree.</summary>
    public class ViewerNavigation : CoreApp.ShellNavigation
    {
        /// <summary>
        /// Set to the app once it has been built, because this navigation is registered into that
        /// same app; Presentation cannot be read before then.
        /// </summary>
        public CoreApp? App;

        /// <summary>
        /// Presentation resolves the core's IPresentationContext from App; each MediaBar read makes
        /// a new quiet proxy; every other member goes to ShellNavigation.
        /// </summary>
        protected override object? Invoke(MethodInfo? method, object?[]? args) =>
            method!.Name == "get_Presentation" ? App!.Get<IPresentationContext>()
            : method.Name == "get_MediaBar" ? DispatchProxy.Create<ViewModels.IMediaBarViewModel, CoreApp.Quiet>() : base.Invoke(method, args);
    }

    /// <summary>
    /// Polls up to 500 times, 20 ms apart, about ten seconds in all, then asserts the condition, so
    /// a wait that never comes true fails the test instead of hanging it.
    /// </summary>
    static async Task Until(Func<bool> condition)
    {
        for (var attempt = 0; attempt < 500 && !condition(); attempt++)
            await Task.Delay(20);
        Assert.True(condition());
    }

    /// <summary>
    /// The core started as the Windows program's App starts it, with the program's edition, its viewer drawing on the
    /// host above; a case holding the media folder's PDF, image, video and audio file. The edition is the process's own,
    /// so the other tests' drawing path comes back when the app is disposed.
    /// </summary>
    internal static async Task<(CoreApp App, ICaseContext Held)> WindowsApp(Action<ContainerBuilder>? addToShell = null)
    {
        // Changes the edition for the whole process; callers have to restore the shell edition
        // when they finish.
        Globals.Init(new OblaRo.Sku.SkuInfo(), true);
        var navigation = (ViewerNavigation)DispatchProxy.Create(typeof(INavigationService), typeof(ViewerNavigation));
        // Dialogs go to whatever answer the app's own navigation holds at the time they open, so a
        // test can set its answers after startup.
        navigation.Answer = dialog => navigation.App!.Navigation.Answer?.Invoke(dialog);
        var app = navigation.App = await RecordLoadingTests.MediaApp(shell =>
        {
            shell.RegisterInstance((INavigationService)navigation).ExternallyOwned();
            shell.RegisterType<AppJobsTests.UnsignedShell>().As<ISignatureValidator>();
            shell.RegisterType<NavigationJobsTests.ShellPresentationThread>().As<IPresentationDispatcher>().SingleInstance();
            // The on-screen canvas renderer is replaced by a proxy from ConsoleShell.Absent.
            shell.Register(_ => DispatchProxy.Create<ICanvasRenderer, Examples.McpHost.ConsoleShell.Absent>()).ExternallyOwned();
            // Not registered as a single instance, so each resolution of the host builds a new
            // ScreenHost.
            shell.RegisterType<ScreenHost>().As<IPresentationHost>();
            // Runs after the registrations above, so with Autofac's last-registered-wins rule, a
            // caller's registration for the same service takes precedence.
            addToShell?.Invoke(shell);
        });
        var held = await app.OpenNewCase("Smith v Jones");
        // Fails here unless adding the media folder's files to the notebooks completed.
        Assert.True((await RecordLoadingTests.AddMediaToNotebooks(app, held, RecordLoadingTests.MakeMedia(app))).IsCompleted);
        return (app, held);
    }

    /// <summary>The record clicked in the media tree, shown in the viewer; gives the media visual once the viewer's composition holds it.</summary>
    internal static async Task<Visual> ShowFromMediaTree(CoreApp app, IMediaRecord record)
    {
        var viewer = app.Get<IPresentationContext>().Viewer;
        // The media bar's selection message, with show-in-viewer requested, is the same path a
        // click in the media tree takes.
        app.Get<IOblaRoContext>().AppMessenger.Send(new MediaBarSelectionChangedMessage([record], isShowInViewerRequested: true));
        Visual? media = null;
        // Waits until the composition holds a media visual, the content is ready, and the frame
        // has a final layout for that visual with a positive width; the lambda captures the visual
        // that is returned.
        await Until(() => (media = viewer.ContentHost.State.Composition.Root.FindFirstVisual(v => v.IsMedia())) is not null
                          && viewer.ContentHost.State is { ContentReady: true } state && state.Frame.LayoutResults.TryGetValue(media.Id, out var layout)
                          && !layout.IsProvisional && layout.SurfaceBounds.Width > 0);
        return media!;
    }

    /// <summary>
    /// Searches the whole composition tree, so annotations on any visual are counted.
    /// </summary>
    internal static IReadOnlyList<Visual> Annotations(IPresentationViewModel viewer) =>
        viewer.ContentHost.State.Composition.Root.FindVisuals(v => v.IsAnnotation());

    [Fact]
    public async Task AHighlightAndARectangleDraggedOnAPageAreSavedShownAgainAndErasedFromTheRightClickMenuAndTheToolbar()
    {
        var (app, held) = await WindowsApp();
        try
        {
            var viewer = app.Get<IPresentationContext>().Viewer;
            var context = app.Get<ICommandContext>();
            var folder = held.CasePaths.CaseFolder;
            // The main window shows the viewer's view.
            viewer.ViewAttached(new object());
            // Posts to the viewer's content host, the same host ShowFromMediaTree waits on.
            var mouse = new Mouse(viewer.ContentHost);
            // Choosing the Highlight tool first makes the next drags draw highlights.
            Assert.True((await new PresentationToolbarJobsTests.Highlight(context).Run(held)).IsCompleted);
            // A harmless mistake: a drag on the empty viewer, over no media, places nothing.
            await mouse.Drag(new Point(100, 100), new Point(400, 200));
            Assert.Empty(Annotations(viewer));

            var page = Assert.IsType<Page>(Assert.Single(await held.Repository.Read(r => r.FindByMediaId("Contract.1"))));
            var media = await ShowFromMediaTree(app, page);
            // Surface bounds of the shown page; At turns fractions of the page into surface
            // points. With Left 50 and Width 400, an x of 0.1 gives 90.
            var shown = viewer.ContentHost.State.Frame.LayoutResults[media.Id].SurfaceBounds;
            Point At(float x, float y) => new(shown.Left + x * shown.Width, shown.Top + y * shown.Height);
            await mouse.Drag(At(0.1f, 0.1f), At(0.6f, 0.15f));
            // Switching to the rectangle tool makes the second drag draw a rectangle.
            Assert.True((await new Rectangle(context).Run(held)).IsCompleted);
            await mouse.Drag(At(0.2f, 0.4f), At(0.7f, 0.6f));
            // Drawing is asynchronous, so the test waits for both annotations rather than reading
            // them straight after the drags.
            await Until(() => Annotations(viewer).Count == 2);

            // Saving gives the case one treatment record, whose file must name both annotation
            // kinds.
            Assert.True((await new PresentationToolbarJobsTests.Save(context).Run(viewer, held)).IsCompleted);
            var saved = Assert.Single(await held.Repository.Read(r => r.Select<Treatment>()));
            Assert.True(saved.TryFindExistingMediaPath(out var file));
            var text = File.ReadAllText(file);
            Assert.Contains("Highlight", text);
            Assert.Contains("Rectangle", text);

            // The hold is released before the case closes; after it reopens, held is reassigned,
            // so the finally block disposes the new hold.
            held.Dispose();
            var cases = app.Get<ICaseProvider>();
            await cases.CloseCase();
            Assert.True(await cases.OpenCase(folder, ExecutionStatus.None));
            Assert.True(cases.TryHold(out held));
            saved = Assert.Single(await held.Repository.Read(r => r.Select<Treatment>()));
            media = await ShowFromMediaTree(app, saved);
            await Until(() => Annotations(viewer).Count == 2);
            // The kinds are sorted, so the check does not depend on drawing order.
            Assert.Equal(["Highlight", "Rectangle"], Annotations(viewer).Select(a => a.AnnotationKind()).Order());

            // The user picks the Select tool and right-clicks the rectangle: the menu opens on it, and its Erase removes it.
            Assert.True((await new Select(context).Run(held)).IsCompleted);
            // The rectangle's bounds are in the media's coordinates; the middle of its left edge
            // is mapped to the surface through the media's layout transform.
            var box = Annotations(viewer).Single(a => a.AnnotationKind() == "Rectangle").Geometry.Bounds;
            var edge = new Point(box.Left, box.Top + box.Height / 2).Transform(viewer.ContentHost.State.Frame.LayoutResults[media.Id].SurfaceTransform);
            await mouse.RightClick(edge);
            var menu = (PresentationContextualMenuViewModel)viewer.ContextualMenuModel;
            // PrepareForShow has to succeed and find the annotation under the right-click before
            // Erase can act on it.
            Assert.True(menu.PrepareForShow());
            Assert.True(menu.IsAnnotation);
            Assert.Equal("Rectangle", menu.AnnotationDisplayName);
            var erase = new PresentationToolbarJobsTests.Erase(context);
            Assert.True(erase.CanRun(viewer, held));
            Assert.True((await erase.Run(viewer, held)).IsCompleted);
            // Only the rectangle goes; the highlight stays.
            await Until(() => Annotations(viewer).Count == 1);
            Assert.Equal("Highlight", Annotations(viewer)[0].AnnotationKind());

            // The tool bar's Erase (Erase All) and Full Width on the shown page.
            var eraseAll = new EraseAll(context);
            Assert.True(eraseAll.CanRun(viewer, held));
            Assert.True((await eraseAll.Run(viewer, held)).IsCompleted);
            await Until(() => Annotations(viewer).Count == 0);
            var fullWidth = new FullWidth(context);
            Assert.True(fullWidth.CanRun(viewer, held));
            Assert.True((await fullWidth.Run(viewer, held)).IsCompleted);
            await Until(() => viewer.ContentHost.State.Composition.Root.FindVisual(media.Id)?.Layout is OblaRo.Graphics.Layout.Fit { VerticalAlign: OblaRo.Graphics.VerticalAlign.Top });
        }
        finally
        {
            // The cleanup runs even when an assertion fails, so later tests get the shell edition
            // back.
            held.Dispose();
            app.Dispose();
            Globals.Init(new AppJobsTests.ShellSku(), true);
        }
    }

    [Fact]
    public async Task AnArrowWithoutPointsInASavedFileOfAnOlderVersionIsSkippedAndTheOtherAnnotationsAreShown()
    {
        var (app, held) = await WindowsApp();
        try
        {
            var viewer = app.Get<IPresentationContext>().Viewer;
            var context = app.Get<ICommandContext>();
            viewer.ViewAttached(new object());
            var mouse = new Mouse(viewer.ContentHost);
            // A highlight dragged on a page and saved gives the page its treatment file.
            var page = Assert.IsType<Page>(Assert.Single(await held.Repository.Read(r => r.FindByMediaId("Contract.1"))));
            var media = await ShowFromMediaTree(app, page);
            var shown = viewer.ContentHost.State.Frame.LayoutResults[media.Id].SurfaceBounds;
            Assert.True((await new PresentationToolbarJobsTests.Highlight(context).Run(held)).IsCompleted);
            // The same fractional mapping as At in the first test, written out: a drag from
            // 10%,10% to 60%,15% of the shown page.
            await mouse.Drag(new Point(shown.Left + shown.Width * 0.1f, shown.Top + shown.Height * 0.1f), new Point(shown.Left + shown.Width * 0.6f, shown.Top + shown.Height * 0.15f));
            await Until(() => Annotations(viewer).Count == 1);
            Assert.True((await new PresentationToolbarJobsTests.Save(context).Run(viewer, held)).IsCompleted);
            var saved = Assert.Single(await held.Repository.Read(r => r.Select<Treatment>()));
            Assert.True(saved.TryFindExistingMediaPath(out var file));
            // The file as an older version saved it: no sidecar, a highlight and an arrow whose path is empty.
            var dto = OblaRo.IO.XmlUtil.Load<OblaRo.Dto.Drawing.TreatmentDto>(file)!;
            dto.Obsidian = null;
            dto.Annotations = [new(new HighlightAnnotation(new Extent(10, 10, 100, 40))), new(new ArrowAnnotation(new Point(1, 1), new Point(5, 5))) { Shape = { Path = "" } }];
            OblaRo.IO.XmlUtil.Save(dto, file, app.Get<OblaRo.IO.IFileManager>());

            // Moving the viewer to the photo and waiting until no annotation is shown means the
            // treatment's next showing starts from an empty composition.
            await ShowFromMediaTree(app, Assert.Single(await held.Repository.Read(r => r.FindByMediaId("Photo.1"))));
            await Until(() => Annotations(viewer).Count == 0);
            await ShowFromMediaTree(app, saved);
            // The highlight has to appear at the extent written into the file; the arrow with no
            // points must not stop it loading.
            await Until(() => Annotations(viewer).Any(a => a.AnnotationKind() == "Highlight" && a.Geometry.Bounds.Equals(new Extent(10, 10, 100, 40))));
        }
        finally
        {
            held.Dispose();
            app.Dispose();
            Globals.Init(new AppJobsTests.ShellSku(), true);
        }
    }

    [Fact]
    public async Task WithTheCompositionSwitchedOffInPreferencesTheToolbarsEraseAndFullWidthActOnTheImageTheViewerShows()
    {
        var (app, held) = await WindowsApp();
        try
        {
            // Preferences, General: the feature flag that switches the composition off, applied once the program has started.
            await app.Get<IOblaRoContext>().Startup();
            app.Get<IAppSettings>().General.FeatureFlags = new[] { "-Obsidian" }.AsReadOnlyArray();
            Assert.False(Globals.HasFeature_Obsidian);
            var viewer = app.Get<IPresentationContext>().Viewer;
            var context = app.Get<ICommandContext>();
            var photo = Assert.Single(await held.Repository.Read(r => r.FindByMediaId("Photo.1")));
            // This sends the record-selection message rather than the media bar's, and asks for
            // the record to be shown in the viewer.
            app.Get<IOblaRoContext>().AppMessenger.Send(new RecordSelectionChangedMessage(photo.AsReadOnlyArrayOf<IRecord>(), isShowInViewerRequested: true));
            // The viewer's media is loaded once the image drawing in its canvas, container and pane is.
            await Until(() => viewer.IsMediaLoaded);
            // With the composition off, the media lives as an ImageDrawing in the active canvas's
            // active pane.
            var drawing = Assert.IsType<ImageDrawing>(viewer.ActiveCanvas.MediaContainer.ActivePane.ActiveMedia);
            // The highlight is added straight to the drawing's children, not through the mouse.
            drawing.Children.Add(new HighlightAnnotation(new Extent(4, 4, 20, 10)));

            var eraseAll = new EraseAll(context);
            Assert.True(eraseAll.CanRun(viewer, held));
            Assert.True((await eraseAll.Run(viewer, held)).IsCompleted);
            // Erase All has to empty the drawing's children.
            Assert.Empty(drawing.Children.ReadOnly);
            var fullWidth = new FullWidth(context);
            Assert.True(fullWidth.CanRun(viewer, held));
            Assert.True((await fullWidth.Run(viewer, held)).IsCompleted);
            // Full Width has to leave a FitLayout whose normalized range matches
            // FitLayout.FullWidthAtTop.
            Assert.True(Assert.IsType<FitLayout>(drawing.Layout).FitRange.NormalizedBounds.IsEquivalent(FitLayout.FullWidthAtTop));
        }
        finally
        {
            held.Dispose();
            app.Dispose();
            Globals.Init(new AppJobsTests.ShellSku(), true);
        }
    }

    [Fact]
    public async Task WithTheCompositionSwitchedOffAVideoPublishedFromTheViewerAndCancelledAtThePublishLockStaysInTheViewer()
    {
        // The publish lock's dialog, the user pressing Cancel.
        var (app, held) = await WindowsApp(shell => shell.Register(_ => Integrations.SkiaIntegrationTests.Fake.Of<IPublishLockDialogViewModel>(
            ("ShowDialog", _ => Task.FromResult(default(PublishLockDialogResult))))));
        try
        {
            await app.Get<IOblaRoContext>().Startup();
            var settings = app.Get<IAppSettings>();
            settings.General.FeatureFlags = new[] { "-Obsidian" }.AsReadOnlyArray();
            // Restricting publishing to admitted items sends the publish through the lock dialog.
            settings.Presentation.IsPublishRestrictedToAdmittedOnly = true;
            var prez = app.Get<IPresentationContext>();
            prez.Viewer.ViewAttached(new object());
            prez.Viewer.ViewAppeared();
            var video = Assert.IsType<AudiovisualSegment>(Assert.Single(await held.Repository.Read(r => r.FindByMediaId("Scene.1"))));
            await prez.Viewer.Content.ShowMedia(video);
            // The active canvas is kept so the test can check that the cancelled publish does not
            // replace it.
            var canvas = prez.ViewerContent.ActiveCanvas;

            // Publish is called with a null viewer and must report a cancelled result.
            Assert.True((await new CompositionPlaybackJobsTests.Publish(app.Get<ICommandContext>()).Run(null!, held)).IsCancelled);
            Assert.Same(canvas, prez.ViewerContent.ActiveCanvas);
        }
        finally
        {
            held.Dispose();
            app.Dispose();
            Globals.Init(new AppJobsTests.ShellSku(), true);
        }
    }
}
