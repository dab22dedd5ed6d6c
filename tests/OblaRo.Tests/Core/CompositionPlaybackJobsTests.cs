using System.Diagnostics;
using Autofac;
using OblaRo.Collections;
using OblaRo.Commands;
using OblaRo.Commands.Playback;
using OblaRo.Commands.Presentation;
using OblaRo.Data;
using OblaRo.Graphics;
using OblaRo.Graphics.Composition;
using OblaRo.Graphics.Media;
using OblaRo.Messaging;
using OblaRo.Models;
using OblaRo.Presentation;
using OblaRo.Services;
using OblaRo.Settings;
using OblaRo.Spatial;
using OblaRo.Threading;
using OblaRo.ViewModels;
using OblaRo.ViewModels.Designations;
using OblaRo.ViewModels.Presentation;
using SkiaSharp;

namespace OblaRo.Tests.Core;

/// <summary>
/// What the viewer and the designation editor give the renderer and the player on the Windows program's composition
/// path (its edition, see <see cref="ViewerCompositionJobsTests"/>): a page's shape, and the time a designation plays.
/// </summary>
[Collection(nameof(RecordLoading))]
public sealed class CompositionPlaybackJobsTests
{
    /// <summary>The program's video player as far as the render loop drives it: it keeps what it is given, and plays on in real time from where it was sought, its picture lime green.</summary>
    internal sealed class Player : OblaRo.Media.ISkiaAudiovisualSessionPlayer
    {
        static readonly SKImage Picture;
        static Player()
        {
            using var frame = new SKBitmap(160, 120);
            frame.Erase(SKColors.Lime);
            Picture = SKImage.FromBitmap(frame);
        }
        readonly Stopwatch _since = new();
        TimeSpan _from;
        /// <summary>Each call with what it gave (a seek its position) and where it found the player.</summary>
        public readonly List<(string Call, TimeSpan At, TimeSpan Was)> Given = [];

        public event EventHandler? Render;
        public IDispatcher Dispatcher => SynchronousDispatcher.Default;
        public Task Load(string path) => Task.CompletedTask;
        public void Play() { lock (Given) { Given.Add(("Play", Now, Now)); _since.Restart(); } }
        public void Pause() { lock (Given) { Given.Add(("Pause", Now, Now)); _from = Now; _since.Reset(); } }
        public void Seek(TimeSpan position, SeekPrecision precision = SeekPrecision.Exact)
        {
            lock (Given) { Given.Add(("Seek", position, Now)); _from = position; if (_since.IsRunning) _since.Restart(); }
            Render?.Invoke(this, EventArgs.Empty);
        }
        public void SetRate(float rate) { }
        public void EnsureRendered() { }
        public void Dispose() { }
        TimeSpan Now => _from + _since.Elapsed;
        public SizeI FrameSize => new(160, 120);
        public Size DisplaySize => default;
        public PlaybackStatus Status => new(_since.IsRunning ? PlaybackState.Playing : PlaybackState.Paused, 1f);
        public TimeSpan? Position { get { lock (Given) return Now; } }
        public TimeSpan? Duration => TimeSpan.FromSeconds(60);
        public SKImage CurrentFrameImage => Picture;
    }

    sealed class Play(ICommandContext c) : PlayCommand(c)
    {
        public bool CanRun(ICanvasViewModel v) => CanExecuteOverride(v);
        public Task<CommandResult> Run(ICanvasViewModel v) => ExecuteOverride(v, new ExecutionStatus());
    }

    internal sealed class Publish(ICommandContext c) : PublishCommand(c)
    {
        public Task<CommandResult> Run(IPublishCommandParameter p, ICaseContext held) => ExecuteOverride(p, held, new ExecutionStatus());
    }

    sealed class Pause(ICommandContext c) : PauseCommand(c)
    {
        public bool CanRun(ICanvasViewModel v) => CanExecuteOverride(v);
        public Task<CommandResult> Run(ICanvasViewModel v) => ExecuteOverride(v, new ExecutionStatus());
    }

    /// <summary>How the renderer was given the shown media: its scale on each axis, its box on screen and the box of the viewer's pane it sits in.</summary>
    internal static (float Across, float Down, Extent Shown, Extent Pane) Drawn(IPresentationViewModel viewer, Visual media)
    {
        var state = viewer.ContentHost.State;
        var root = state.Composition.Root;
        var shown = root.FindFirstVisual(v => v.Key == media.Key)!;
        var pane = root.FindFirstVisual(v => v.Children.Any(c => c.Id == shown.Id))!;
        var layout = state.Frame.LayoutResults[shown.Id];
        return (layout.SurfaceBounds.Width / layout.LocalBounds.Width, layout.SurfaceBounds.Height / layout.LocalBounds.Height,
            layout.SurfaceBounds, state.Frame.LayoutResults[pane.Id].SurfaceBounds);
    }

    [Fact]
    public async Task APageShownInTheViewerKeepsItsShapeAndFullWidthFillsTheViewersWidthFromThePagesTop()
    {
        var (app, held) = await ViewerCompositionJobsTests.WindowsApp();
        try
        {
            var viewer = app.Get<IPresentationContext>().Viewer;
            viewer.ViewAttached(new object());
            var fullWidth = new ViewerCompositionJobsTests.FullWidth(app.Get<ICommandContext>());
            // A harmless mistake: Full Width on the empty viewer is not offered.
            Assert.False(fullWidth.CanRun(viewer, held));
            var page = Assert.IsType<Page>(Assert.Single(await held.Repository.Read(r => r.FindByMediaId("Contract.1"))));
            var media = await ViewerCompositionJobsTests.ShowFromMediaTree(app, page);

            // The whole letter page, as high as the viewer, in its own shape.
            var (across, down, shown, pane) = Drawn(viewer, media);
            Assert.Equal(across, down, 0.001f);
            Assert.Equal(pane.Height, shown.Height, 0.5f);

            // The tool bar's Full Width: the page as wide as the viewer, its top at the viewer's top, in its own shape.
            Assert.True(fullWidth.CanRun(viewer, held));
            Assert.True((await fullWidth.Run(viewer, held)).IsCompleted);
            await ViewActionJobsTests.Until(() => viewer.ContentHost.State is var state && state.Composition.Root.FindFirstVisual(v => v.Key == media.Key) is
                { Layout: Layout.Fit { VerticalAlign: VerticalAlign.Top } } zoomed && state.Frame.LayoutResults.ContainsKey(zoomed.Id));
            (across, down, shown, pane) = Drawn(viewer, media);
            Assert.Equal(across, down, 0.001f);
            Assert.Equal((pane.Left, pane.Width, pane.Top), (shown.Left, shown.Width, shown.Top));
        }
        finally
        {
            held.Dispose();
            app.Dispose();
            Globals.Init(new AppJobsTests.ShellSku(), true);
        }
    }

    /// <summary>
    /// The Windows program's core with the players <paramref name="players"/> collects and what <paramref name="addToShell"/>
    /// adds to its shell; its case holds a synced deposition whose video is in the case's synched videos folder, and a designation list of page 7 lines <paramref name="first"/>-<paramref name="last"/>
    /// (1-2 by default), the designation tuned to start at <paramref name="start"/> s as the editor's Tune Start leaves it.
    /// Gives the list's designation scene.
    /// </summary>
    internal static async Task<(CoreApp App, ICaseContext Held, ISceneRecord Scene)> DesignationApp(List<Player> players, int first = 1, int last = 2,
        double start = 2.4, Action<ContainerBuilder>? addToShell = null)
    {
        var (app, held) = await ViewerCompositionJobsTests.WindowsApp(addToShell + (shell => shell.Register<IAudiovisualSessionPlayer>(_ =>
        {
            var player = new Player();
            lock (players) players.Add(player);
            return player;
        })));
        var (depo, lines) = await CaseJobsTests.ImportTranscript(app, held, synced: true);
        var segment = Assert.IsType<DepositionSegment>(Assert.Single(await held.Repository.Read(r => depo.GetChildren(r))));
        Directory.CreateDirectory(Path.GetDirectoryName(segment.GetAbsoluteFilePath())!);
        Process.Start("/usr/bin/ffmpeg", $"-loglevel error -f lavfi -i testsrc=duration=30:size=160x120:rate=25 -f mpeg \"{segment.GetAbsoluteFilePath()}\"")!.WaitForExit();
        var list = await CaseJobsTests.Designate(app, held, depo, lines, new PageLine(7, first), new PageLine(7, last));
        var designation = Assert.Single(await held.Repository.Read(async r =>
        {
            var designations = await r.Select<Designation>();
            await r.LoadAssociatedRecords(designations);
            return designations;
        }));
        designation.TuneBegin(TimeSpan.FromSeconds(start));
        using (var repo = await held.Repository.OpenReadWrite())
        {
            await repo.Save(designation.Limit!);
            await repo.CommitChanges();
        }
        await list.LoadChildren(held.Repository);
        return (app, held, (ISceneRecord)list.Children.ReadOnly.First());
    }

    /// <summary>From the player's call number <paramref name="from"/> on: where its first Play started it, and where the call after that Play found it.</summary>
    internal static async Task<(TimeSpan Started, TimeSpan Stopped)> Played(Player player, int from)
    {
        (string Call, TimeSpan At, TimeSpan Was)[] given = [];
        await ViewActionJobsTests.Until(() =>
        {
            lock (player.Given) given = [.. player.Given.Skip(from)];
            return Array.FindIndex(given, g => g.Call == "Play") is var started and >= 0 && started + 1 < given.Length;
        });
        var play = Array.FindIndex(given, g => g.Call == "Play");
        return (given[play].At, given[play + 1].Was);
    }

    [Fact]
    public async Task ThePlayAndPreviewStartOfTheDesignationEditorPlayTheDesignationFromItsStartToItsStop()
    {
        var players = new List<Player>();
        var (app, held, scene) = await DesignationApp(players);
        try
        {
            var editor = (DesignationEditorViewModel)app.Get<IDesignationEditorViewModel>();
            editor.ViewAttached(new object());
            // The designation picked in the media tree, which the editor shows.
            app.Get<IOblaRoContext>().AppMessenger.Send(new RecordSelectionChangedMessage(scene.AsReadOnlyArrayOf<IRecord>()));
            await ViewActionJobsTests.Until(() => editor.ActiveRecordSet.Designation is not null && !editor.IsBusy && editor.DesignationLines.Count == 2
                                                  && editor.ContentHost.State.ContentReady && players.Count == 1);
            var player = players[0];
            Assert.Equal(new TimeRange(TimeSpan.FromSeconds(2.4), TimeSpan.FromSeconds(6)), editor.ActiveRecordSet.Designation!.TimeRange);

            // Play/Pause: the video plays from the designation's start until its stop.
            var from = player.Given.Count;
            editor.PlayDesignation();
            var (started, stopped) = await Played(player, from);
            Assert.Equal(2.4, started.TotalSeconds, 0.1);
            Assert.Equal(6.0, stopped.TotalSeconds, 0.3);

            // Preview Start seeks to the designation's start and plays from there, once the editor shows the video stopped.
            await ViewActionJobsTests.Until(() => editor.ContentHost.State.Clocks.PrimaryMedia is { IsRunning: false });
            from = player.Given.Count;
            await editor.PreviewDesignationStart();
            (started, _) = await Played(player, from);
            Assert.Equal(2.4, started.TotalSeconds, 0.1);
            lock (player.Given)
                Assert.Contains(player.Given.Skip(from), g => g.Call == "Seek" && Math.Abs(g.At.TotalSeconds - 2.4) < 0.05);
        }
        finally
        {
            held.Dispose();
            app.Dispose();
            Globals.Init(new AppJobsTests.ShellSku(), true);
        }
    }

    [Fact]
    public async Task ADesignationShownFromItsListInTheViewerPlaysItsOwnRangeAndResumesWhereItWasPaused()
    {
        var players = new List<Player>();
        var (app, held, scene) = await DesignationApp(players);
        try
        {
            var viewer = app.Get<IPresentationContext>().Viewer;
            var context = app.Get<ICommandContext>();
            await ViewerCompositionJobsTests.ShowFromMediaTree(app, scene);
            await ViewActionJobsTests.Until(() => players.Count == 1);
            var player = players[0];
            var play = new Play(context);
            var pause = new Pause(context);

            // The transport's Play, then its Pause a moment later.
            await ViewActionJobsTests.Until(() => play.CanRun(viewer));
            var from = player.Given.Count;
            Assert.True((await play.Run(viewer)).IsCompleted);
            await ViewActionJobsTests.Until(() => player.Position >= TimeSpan.FromSeconds(4.2) && pause.CanRun(viewer));
            Assert.True((await pause.Run(viewer)).IsCompleted);
            var (started, paused) = await Played(player, from);
            Assert.Equal(2.4, started.TotalSeconds, 0.1);

            // Play again goes on from there to the designation's stop.
            await ViewActionJobsTests.Until(() => play.CanRun(viewer));
            from = player.Given.Count;
            Assert.True((await play.Run(viewer)).IsCompleted);
            var (resumed, stopped) = await Played(player, from);
            Assert.Equal(paused.TotalSeconds, resumed.TotalSeconds, 0.1);
            Assert.Equal(6.0, stopped.TotalSeconds, 0.3);
        }
        finally
        {
            held.Dispose();
            app.Dispose();
            Globals.Init(new AppJobsTests.ShellSku(), true);
        }
    }

    [Fact]
    public async Task APublishedDesignationListPlaysItsDesignationFromItsStartToItsStopOnThePresentationDisplayBeforeItBlanks()
    {
        var players = new List<Player>();
        var (app, held, scene) = await DesignationApp(players);
        try
        {
            // Preferences, Designations: the screen blanks when a presented list completes. The list published from the media
            // tree: the presentation display plays it as the designation settings say.
            app.Get<IAppSettings>().Designations.BlankScreenWhenPresentedDesignationCompletes = true;
            var publish = new Publish(app.Get<ICommandContext>());
            Assert.True((await publish.Run(new PublishCommandParameter { Records = scene.Parent!.AsReadOnlyArrayOf<IRecord>() }, held)).IsCompleted);
            await ViewActionJobsTests.Until(() => players.Count == 1);

            // It plays the designation to its stop, where the list is complete.
            var (started, stopped) = await Played(players[0], 0);
            Assert.Equal(2.4, started.TotalSeconds, 0.1);
            Assert.Equal(6.0, stopped.TotalSeconds, 0.3);
        }
        finally
        {
            // The user ends the presentation before closing the case.
            await app.Get<IPresentationContext>().StopPresenting();
            held.Dispose();
            app.Dispose();
            Globals.Init(new AppJobsTests.ShellSku(), true);
        }
    }
}
