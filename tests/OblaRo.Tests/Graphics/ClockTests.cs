/*
 * Exercises the timing side of the graphics layer: TrackEvaluator turns a composition plus a
 * ClockSnapshot into an evaluated visual tree, while ClockManager and PlaybackController own the
 * clocks that produce those positions. The helpers build a one-layer scene and a snapshot holding
 * a single clock at a chosen position, so each assertion reads one layer's state at one time. The
 * clock tests drive ClockManager with ManualTime, so positions move only on Advance and every
 * expected value is exact.
 */
using OblaRo.Graphics;
using OblaRo.Graphics.Animation;
using OblaRo.Graphics.Composition;
using OblaRo.Graphics.Interaction;
using OblaRo.Graphics.Media;
using OblaRo.Spatial;

namespace OblaRo.Tests.Graphics;

public class ClockTests
{
    static readonly TimeSpan Second = TimeSpan.FromSeconds(1);

    static Visual Layer() => new() { Id = Id<Visual>.NextId(), Opacity = 1f };

    /// <summary>
    /// Builds a snapshot with one entry under the given key at the given position; the other
    /// constructor arguments are the same for every test.
    /// </summary>
    static ClockSnapshot At(SemanticKey clock, TimeSpan position) => new([
        new PlaybackClockInfo(Id<Clock>.NextId(), clock, ClockKind.Cue, position, null, 1, false)]);

    /// <summary>
    /// Looks the layer up by id in the tree Evaluate returns; the layer variable itself stays the
    /// authored record.
    /// </summary>
    static float OpacityOf(Visual root, Visual layer) => root.FindVisual(layer.Id).Opacity;

    [Fact]
    public void ATrackEventEasesInOverItsTransitionAndHoldsAfterwards()
    {
        var layer = Layer();
        var root = SceneFrames.Root(layer);
        // The fade starts at one second and runs for two. At two seconds it is halfway, so opacity
        // eased from 1 toward 0 reads 0.5, and from three seconds on it holds at 0.
        var fade = new TrackEvent(Second, new VisualPatch(layer.Id, Opacity: 0f), new Transition(2 * Second));
        var evaluator = new TrackEvaluator(new OblaRo.Graphics.Composition.Composition
        {
            Root = root,
            Tracks = [new Track { Clock = ClockKeys.Cue, Events = [fade] }],
        });

        Assert.Equal(1f, OpacityOf(evaluator.Evaluate(At(ClockKeys.Cue, TimeSpan.Zero), out _), layer));
        // changed reports the layer both while the fade moves it and when the rewind below
        // restores it.
        Assert.Equal(0.5f, OpacityOf(evaluator.Evaluate(At(ClockKeys.Cue, 2 * Second), out var changed), layer), 0.001f);
        Assert.Contains(layer.Id, changed);
        Assert.Equal(0f, OpacityOf(evaluator.Evaluate(At(ClockKeys.Cue, 5 * Second), out _), layer));
        // Rewinding un-fires the event, and the layer is back as authored.
        Assert.Equal(1f, OpacityOf(evaluator.Evaluate(At(ClockKeys.Cue, TimeSpan.Zero), out changed), layer));
        Assert.Contains(layer.Id, changed);
    }

    [Fact]
    public void AFromPatchEventStopsApplyingWhenItsTransitionEnds()
    {
        var layer = Layer() with { IsVisible = false };
        // A FromPatch transition applies its patch only while it runs, from zero up to but not at
        // one second; after that the authored hidden state returns.
        var appear = new TrackEvent(TimeSpan.Zero, new VisualPatch(layer.Id, IsVisible: true), new Transition(Second, kind: TransitionKind.FromPatch));
        var evaluator = new TrackEvaluator(new OblaRo.Graphics.Composition.Composition
        {
            Root = SceneFrames.Root(layer),
            Tracks = [new Track { Clock = ClockKeys.Session, Events = [appear] }],
        });

        Assert.True(evaluator.Evaluate(At(ClockKeys.Session, Second / 2), out _).FindVisual(layer.Id).IsVisible);
        Assert.False(evaluator.Evaluate(At(ClockKeys.Session, Second), out _).FindVisual(layer.Id).IsVisible);
    }

    [Fact]
    public void ASnapshotHandoffLayerFadesOutAndIsHidden()
    {
        var incoming = new OblaRo.Graphics.Composition.Composition { Root = SceneFrames.Root() };
        // WithSnapshotHandoff returns a new composition whose root gains a scene-snapshot layer
        // for the given image, plus a prefetch hint for that image. Evaluated against the cue
        // clock, the one-second SceneTransition leaves the layer at 0.5 opacity halfway through
        // and hidden at the end.
        var handoff = incoming.WithSnapshotHandoff("/frames/last.png", new SceneTransition(Second), new SceneClock.Fixed(10 * Second));
        var layer = handoff.Root.Children.Single(c => c.Key.IsSceneSnapshot());
        var evaluator = new TrackEvaluator(handoff);

        Assert.Equal(0.5f, evaluator.Evaluate(At(ClockKeys.Cue, Second / 2), out _).FindVisual(layer.Id).Opacity, 0.001f);
        Assert.False(evaluator.Evaluate(At(ClockKeys.Cue, Second), out _).FindVisual(layer.Id).IsVisible);
        Assert.Contains(handoff.PrefetchHints, h => h.Descriptor == new MediaDescriptor.Image("/frames/last.png"));
    }

    [Fact]
    public void OneShotClocksRunOnlyOnceArmedAndStarted()
    {
        var time = new ManualTime();
        var clocks = new ClockManager(time);
        // Binding a composition whose track names this fresh one-shot key gives the manager a
        // clock for it.
        var oneShot = ClockKeys.NewOneShot();
        clocks.BindOneShotClocks(new OblaRo.Graphics.Composition.Composition { Tracks = [new Track { Clock = oneShot }] });

        time.Advance(Second);
        // Starting before arming does nothing, so the clock stays at zero even though a second has
        // passed.
        clocks.StartOneShotClocks();
        Assert.Equal(TimeSpan.Zero, clocks.Snapshot().Clocks.Single(c => c.Key == oneShot).Position);

        clocks.ArmOneShotClock(oneShot);
        clocks.StartOneShotClocks();
        time.Advance(Second);
        var snapshot = clocks.Snapshot();
        Assert.Equal(Second, snapshot.Clocks.Single(c => c.Key == oneShot).Position);
        // The session clock has run through both advances since construction, so it reads two
        // seconds. The one-shot was started after the first advance and reads one.
        Assert.Equal(2 * Second, snapshot.Clocks.Single(c => c.Key == ClockKeys.Session).Position);
    }

    [Fact]
    public void PlayingAFinishedClipRestartsAtItsRangeAndPausingTheDriverStopsTheCue()
    {
        var time = new ManualTime();
        var clocks = new ClockManager(time);
        var clip = new MediaDescriptor.Clip("/media/deposition.mp4", new TimeRange(10 * Second, 20 * Second));
        // The media clock is keyed by the clip's string form, the same key that is made cue driver
        // below, which ties the cue to this clip.
        var key = SemanticKey.Create("media", clip.ToString());
        var clock = clocks.GetOrCreateMediaClock(key);
        // With a 10 to 20 second range, the clock starts at the range start, and a seek to 30
        // seconds clamps to the range end of 20.
        clock.SetDuration(20 * Second);
        clocks.SetCueDriver(key);
        var playback = new PlaybackController(clocks);

        Assert.Equal(10 * Second, clock.Position);
        clock.Seek(30 * Second);
        Assert.Equal(20 * Second, clock.Position);

        // Play on a clip sitting at its end restarts it from 10 seconds. One manual second later
        // it reads 11, and the cue runs with it.
        playback.Play();
        Assert.Equal(10 * Second, clock.Position);
        time.Advance(Second);
        Assert.Equal(11 * Second, clock.Position);
        Assert.True(clocks.Cue.IsRunning);

        // Pausing the driving media also stops the cue and reports the paused state.
        playback.PauseMedia(key);
        Assert.False(clock.IsRunning);
        Assert.False(clocks.Cue.IsRunning);
        Assert.Equal(PlaybackState.Paused, playback.PlaybackStatus.State);
    }
}
