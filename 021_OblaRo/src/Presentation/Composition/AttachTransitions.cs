using OblaRo.Graphics;
using OblaRo.Graphics.Animation;
using OblaRo.Graphics.Composition;
using OblaRo.Graphics.Media;
using OblaRo.Graphics.Media.Prefetch;

namespace OblaRo.Presentation.Composition;

/// <summary>
/// Applies transition decisions to compositions as core animation/render facts.
/// </summary>
public static class AttachTransitions
{
    /// <summary>
    /// Applies an animated scene entrance, or declines to animate when the entrance does not run
    /// or the current scene was shown longer ago than the entrance lasts.
    /// </summary>
    /// <param name="composition">The newly resolved candidate scene.</param>
    /// <param name="entrance">The most specific applicable scene entrance.</param>
    /// <param name="outgoing">The scene currently on screen, when one exists.</param>
    /// <param name="readClocks">Atomic playback clock snapshot.</param>
    /// <param name="sincePreviousShow">The elapsed time since the current scene was shown.</param>
    /// <param name="captureOutgoingFrame">Captures the current frame for legacy old-scene-to-new-image Attach transitions.</param>
    /// <returns>A resolved-facts transition for the same candidate scene.</returns>
    public static async Task<LiveTransition> WithShowEntrance(
        this Graphics.Composition.Composition composition,
        TransitionDecision entrance,
        Graphics.Composition.Composition outgoing,
        Func<ClockSnapshot> readClocks,
        TimeSpan? sincePreviousShow,
        Func<Task<string?>> captureOutgoingFrame)
    {
        // Skip when nothing was shown before, or the previous show is already older than the
        // entrance would last.
        if (!entrance.Runs || sincePreviousShow is null || sincePreviousShow >= entrance.Duration)
            return new LiveTransition(composition);

        var moving = LiveTransitions.WithOutgoingScene(
            composition,
            entrance,
            outgoing,
            readClocks());
        // A moving transition built from the outgoing scene wins. The Attach entrance below is
        // only the fallback.
        if (moving.Runs) return moving;

        // Only a real outgoing scene gets its frame captured. Without one, the path stays null and
        // the root fades in instead.
        var previousFramePath = outgoing != Graphics.Composition.Composition.Empty
            ? await captureOutgoingFrame()
            : null;
        // The clocks are read again after the capture, so the entrance is anchored after the
        // awaited capture rather than before it.
        return new LiveTransition(composition.WithAttachEntrance(
            readClocks(),
            entrance.Duration,
            previousFramePath));
    }

    private static TimeSpan? SessionPosition(ClockSnapshot clocks)
    {
        foreach (var clock in clocks.Clocks)
        {
            // The first session clock in the snapshot is used.
            if (clock.Key == ClockKeys.Session) return clock.Position;
        }

        return null;
    }

    /// <summary>
    /// Adds a root +Attach animation path at the session clock's current position.
    /// The transition is anchored at the session clock's position; when the snapshot has no
    /// session clock, no transition is added.
    /// </summary>
    /// <param name="composition">The composed scene.</param>
    /// <param name="clocks">Atomic playback clock snapshot used to anchor the transition.</param>
    /// <param name="duration">Length of the transition.</param>
    /// <param name="previousFramePath">
    /// An image of the outgoing frame, overlaid on the new scene during the transition.
    /// </param>
    /// <returns>A new composition with transition metadata when complete timing facts are available.</returns>
    public static Graphics.Composition.Composition WithAttachEntrance(
        this Graphics.Composition.Composition composition,
        ClockSnapshot clocks,
        TimeSpan duration,
        string? previousFramePath = null)
    {
        // A zero or negative duration, or a snapshot with no session clock, leaves the composition
        // unchanged.
        if (duration <= TimeSpan.Zero || SessionPosition(clocks) is not { } at) return composition;
        var transition = new Transition(duration, kind: TransitionKind.FromPatch);
        if (previousFramePath is null)
        {
            return composition.WithSessionTrack(
                new TrackEvent(at, new VisualPatch(composition.Root.Id, Opacity: 0), transition));
        }

        var snapshot = new MediaDescriptor.Image(previousFramePath);
        // The overlay draws above every sibling and ignores input, so the new scene underneath
        // still receives interaction.
        var overlay = new Visual
        {
            Id = Id<Visual>.NextId(),
            Key = SemanticKey.Create("scene-snapshot", snapshot.ToString()),
            Style = new Style { Fill = new Brush.Content() },
            Geometry = new Geometry.Content(),
            ClippingMask = new Geometry.Content(),
            Layout = new Layout.Fit(),
            ZIndex = int.MaxValue,
            IsInteractive = false,
            Opacity = 0,
        };
        var visual = VisualBuilder.FromVisual(composition.Root);
        visual.AddChild(VisualBuilder.FromVisual(overlay));

        var withSnapshot = composition with
        {
            Root = visual.Build(),
            PrefetchHints = composition.PrefetchHints.Add(new PrefetchHint(snapshot, PrefetchPriority.Immediate)),
        };
        // Example: at 10s with 500ms, the overlay animates to full opacity from 10s and is hidden
        // at 10.5s.
        return withSnapshot.WithSessionTrack(
            new TrackEvent(at, new VisualPatch(overlay.Id, Opacity: 1), transition),
            new TrackEvent(at + duration, new VisualPatch(overlay.Id, IsVisible: false)));
    }

    private static Graphics.Composition.Composition WithSessionTrack(
        this Graphics.Composition.Composition composition,
        params TrackEvent[] events)
    {
        // This replaces any existing session track while keeping tracks on other clocks. Only the
        // copy is changed.
        return composition with
        {
            Tracks = [
                .. composition.Tracks.Where(t => t.Clock != ClockKeys.Session),
                new Track { Clock = ClockKeys.Session, Events = [.. events] },
            ],
        };
    }
}
