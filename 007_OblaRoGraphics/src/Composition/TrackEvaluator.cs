#pragma warning disable CA1812

using OblaRo.Graphics.Animation;
using OblaRo.Graphics.Commands;
using OblaRo.Spatial;

namespace OblaRo.Graphics.Composition;

/// <summary>
/// Evaluates a timeline of precomputed deltas against every clock snapshot,
/// and reports which visuals each evaluation changed.
/// </summary>
/// <remarks>
/// An evaluation is a pure function of its snapshot and the retained base
/// root. Repeating the latest snapshot is therefore answered with the
/// retained tree, without applying any patch again.
/// </remarks>
public sealed class TrackEvaluator
{
    private readonly Composition                    _composition;
    /// <summary>
    /// Per track, how many events the last patched evaluation reached. It starts at zero, so the
    /// first evaluation reports every event its clock has already passed as fired.
    /// </summary>
    private          int[]                          _firedCounts;
    private          Visual                         _root;
    private          TimeSpan?[]?                   _lastPositions;
    private          TimeSpan?[]?                   _scratchPositions;
    /// <summary>
    /// The visuals that were inside a transition window in the last patched evaluation. Null when
    /// there were none, which the early return below relies on.
    /// </summary>
    private          List<Id<Visual>>?              _activeTargets;
    private          List<TrackCrossing>?           _actionCrossings;

    public TrackEvaluator(Composition composition)
    {
        _composition = composition;
        _firedCounts = new int[composition.Tracks.Length];
        _root        = composition.Root;
    }

    /// <summary>
    /// The events carrying clock actions that the latest evaluation fired or
    /// un-fired. Empty when there were none.
    /// </summary>
    public IReadOnlyList<TrackCrossing> ClockActionCrossings
        => (IReadOnlyList<TrackCrossing>?) _actionCrossings ?? Array.Empty<TrackCrossing>();

    /// <summary>
    /// Whether any track on a clock accepted by <paramref name="isClock"/>
    /// still has events this evaluator has not yet fired.
    /// </summary>
    /// <param name="isClock">
    /// Decides whether a track carries the clock being asked about.
    /// </param>
    public bool HasUnfiredEventsOn(Func<SemanticKey, bool> isClock)
    {
        var tracks = _composition.Tracks;
        for (var i = 0; i < tracks.Length; i++)
        {
            // The unsigned compare treats a track as having unfired events when it has events
            // beyond its fired count. Only those tracks reach the clock test.
            if ((uint) _firedCounts[i] < (uint) tracks[i].Events.Length && isClock(tracks[i].Clock))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Produces the visual tree ready to show for the supplied clock snapshot.
    /// </summary>
    /// <remarks>
    /// Each track resolves against the position of the clock it declares; a
    /// track whose clock is absent from the <paramref name="clocks"/>
    /// snapshot fires nothing.
    /// </remarks>
    /// <param name="clocks">The latest resolved clock positions.</param>
    /// <param name="invalidatedVisuals">The ids of visuals whose events fired or
    /// un-fired, or which were inside a transition window now or in the
    /// previous evaluation, and so need re-measuring during layout. Empty when
    /// nothing changed.</param>
    /// <returns>The tree to show.</returns>
    public Visual Evaluate(ClockSnapshot clocks, out IReadOnlyList<Id<Visual>> invalidatedVisuals)
    {
        // Cleared first, so every return path, including the early ones, reports only this
        // evaluation's crossings.
        _actionCrossings = null;

        var tracks = _composition.Tracks;

        // With no tracks there is nothing to fire. The base root is returned and no retained state
        // is touched.
        if (tracks.IsEmpty)
        {
            invalidatedVisuals = Array.Empty<Id<Visual>>();
            return _composition.Root;
        }

        // The positions this evaluation resolves, written into the spare
        // array so nothing is allocated per evaluation once two arrays exist.
        var positions = _scratchPositions ?? new TimeSpan?[tracks.Length];
        var previous  = _lastPositions;

        // Seeded from whether there is anything to compare against at all:
        // the first evaluation always counts as changed.
        var changed = previous is null;

        for (var trackIndex = 0; trackIndex < tracks.Length; trackIndex++)
        {
            positions[trackIndex] = GetClockPosition(tracks[trackIndex], clocks);

            // Here previous is non-null, since changed starts true without it. Both arrays are
            // sized to the track count.
            if (!changed && previous![trackIndex] != positions[trackIndex])
            {
                changed = true;
            }
        }

        // A repeat of the latest snapshot resolves to exactly the retained
        // answer, which is handed back without applying a single patch.
        if (!changed)
        {
            // A freshly allocated array is kept as the spare. The retained positions stay as they
            // are, being equal.
            _scratchPositions     = positions;
            invalidatedVisuals    = Array.Empty<Id<Visual>>();
            return _root;
        }

        // The previous positions become the spare array for the next
        // evaluation.
        _scratchPositions  = previous;
        _lastPositions     = positions;

        // How many events of each track its clock position has reached.
        var firedCounts = new int[tracks.Length];

        // The visuals of fired events still inside their transition window.
        List<Id<Visual>>? positional = null;

        for (var trackIndex = 0; trackIndex < tracks.Length; trackIndex++)
        {
            // A track whose clock is absent counts zero fired, so its position is only
            // dereferenced below when it has a value.
            firedCounts[trackIndex] = CountFired(tracks[trackIndex], positions[trackIndex]);

            var patches = tracks[trackIndex].Events;

            for (var i = 0; i < firedCounts[trackIndex]; i++)
            {
                if (IsInsideWindow(patches[i], positions[trackIndex]!.Value))
                {
                    (positional ??= new List<Id<Visual>>()).Add(patches[i].Patch.VisualId);
                }
            }
        }

        // The visuals of events that fired or un-fired since the retained
        // answer was made.
        List<Id<Visual>>? changedIds = null;

        for (var trackIndex = 0; trackIndex < tracks.Length; trackIndex++)
        {
            var previousCount = _firedCounts[trackIndex];
            var newCount      = firedCounts[trackIndex];

            if (newCount == previousCount)
            {
                continue;
            }

            var patches = tracks[trackIndex].Events;
            // Only the events between the two counts changed state. Moving from 2 to 5 fired
            // events 2, 3 and 4. Moving back from 5 to 2, as when the clock is rewound, un-fired
            // the same three.
            var gained  = newCount > previousCount;
            var start   = gained ? previousCount : newCount;
            var end     = gained ? newCount      : previousCount;

            for (var i = start; i < end; i++)
            {
                (changedIds ??= new List<Id<Visual>>()).Add(patches[i].Patch.VisualId);

                // An event carrying clock actions is reported as a crossing,
                // whether it fired or un-fired, through ClockActionCrossings.
                if (!patches[i].ClockActions.IsDefaultOrEmpty)
                {
                    (_actionCrossings ??= new List<TrackCrossing>())
                        .Add(new TrackCrossing(tracks[trackIndex].Clock, patches[i], gained));
                }
            }
        }

        // Nothing fired or un-fired, and no window is running now or was last time. Every applied
        // patch therefore sits at the same progress as before (1, or dropped), and the retained
        // tree still holds. The fired counts are all equal, so they need no update.
        if (changedIds is null && positional is null && _activeTargets is null)
        {
            invalidatedVisuals = Array.Empty<Id<Visual>>();
            return _root;
        }

        // Every fired event still applying over any of the tracks, each with
        // the progress the application will place it at, ordered by position
        // rather than by track.
        var active = new List<(TrackEvent Event, float Progress, int Index)>();

        for (var trackIndex = 0; trackIndex < tracks.Length; trackIndex++)
        {
            var patches = tracks[trackIndex].Events;

            for (var i = 0; i < firedCounts[trackIndex]; i++)
            {
                // A null progress drops a FromPatch event whose transition has ended.
                if (GetApplicationProgress(patches[i], positions[trackIndex]!.Value) is { } progress)
                {
                    // Index records insertion order, track by track and then event by event, for
                    // the tie-break below. List.Sort is not stable on its own.
                    active.Add((patches[i], progress, active.Count));
                }
            }
        }

        // A position tie keeps declaration order, so a restated target still
        // resolves to the later patch.
        active.Sort((a, b) =>
        {
            var order = a.Event.Position.CompareTo(b.Event.Position);

            return order != 0 ? order : a.Index.CompareTo(b.Index);
        });

        // The patches in application order, each with its progress.
        var orderedPatches = new List<PatchApplication>(active.Count);

        foreach (var reached in active)
        {
            orderedPatches.Add(new PatchApplication(reached.Event.Patch, reached.Progress));
        }

        // Always patched from the base root, never from the previous result, so patches never
        // compound across evaluations.
        _root = VisualPatcher.Apply(_composition.Root, orderedPatches);

        // Retained so the next evaluation reports only the events whose
        // firing changed.
        _firedCounts = firedCounts;

        // The union of everything that may need re-measuring, without
        // duplicates.
        var seen        = new HashSet<Id<Visual>>();
        var invalidated = new List<Id<Visual>>();

        void Collect(List<Id<Visual>>? ids)
        {
            if (ids is null)
            {
                return;
            }

            foreach (var id in ids)
            {
                if (seen.Add(id))
                {
                    invalidated.Add(id);
                }
            }
        }

        Collect(changedIds);

        Collect(positional);

        // The visuals that were inside a transition window last time, which
        // may have settled since.
        Collect(_activeTargets);

        // Replaced only after the old set was collected, so visuals that have just left their
        // window are re-measured once more.
        _activeTargets     = positional;
        invalidatedVisuals = invalidated;

        return _root;
    }

    /// <summary>
    /// The first clock with a matching key wins. Null when the snapshot lacks it.
    /// </summary>
    private static TimeSpan? GetClockPosition(Animation.Track track, ClockSnapshot clocks)
    {
        foreach (var clock in clocks.Clocks)
        {
            if (clock.Key == track.Clock)
            {
                return clock.Position;
            }
        }

        return null;
    }

    /// <summary>
    /// Requires events sorted by position. An event exactly at the clock position counts as fired.
    /// </summary>
    private static int CountFired(Animation.Track track, TimeSpan? position)
    {
        if (position is not { } resolved)
        {
            return 0;
        }

        var patches = track.Events;
        var count   = 0;

        // Patches are sorted by position, and the loop stops at the first one
        // beyond the clock, so the scan is bounded by the clock's progress
        // rather than the timeline's length.
        while (count < patches.Length && patches[count].Position <= resolved)
        {
            count++;
        }

        return count;
    }

    // Whether an event's transition is still running at the supplied
    // position.
    private static bool IsInsideWindow(TrackEvent trackEvent, TimeSpan at)
        => trackEvent.Transition is { } transition
           && transition.Duration > TimeSpan.Zero
           && at - trackEvent.Position < transition.Duration;

    /// <summary>
    /// Null means the patch is not applied at all. Without a positive-length transition the event
    /// applies fully at once, except a FromPatch one, which then applies nothing. The same holds
    /// once elapsed reaches the duration, matching the half-open window of IsInsideWindow.
    /// </summary>
    private static float? GetApplicationProgress(TrackEvent trackEvent, TimeSpan at)
    {
        if (trackEvent.Transition is not { } transition || transition.Duration <= TimeSpan.Zero)
        {
            return trackEvent.Transition?.Kind == TransitionKind.FromPatch ? null : 1f;
        }

        var elapsed = at - trackEvent.Position;

        if (elapsed >= transition.Duration)
        {
            return transition.Kind == TransitionKind.FromPatch ? null : 1f;
        }

        // Duration is positive here and elapsed is below it, so linear lies in [0, 1). A 2 s
        // transition 0.5 s in gives 0.25. FromPatch runs the eased value backwards, from 1 toward
        // 0.
        var linear   = (float) (elapsed.TotalSeconds / transition.Duration.TotalSeconds);
        var eased    = EasingExtensions.Ease(transition.Easing, linear);

        return transition.Kind == TransitionKind.FromPatch ? 1f - eased : eased;
    }

    /// <summary>
    /// An event carrying clock actions that an evaluation fired or un-fired.
    /// </summary>
    public readonly record struct TrackCrossing(SemanticKey Clock, TrackEvent Event, bool Fired) : IEquatable<TrackCrossing>
    {
        public SemanticKey Clock { get; init; } = Clock;

        public TrackEvent Event { get; init; } = Event;

        /// <summary>
        /// False when the clock moved back before the event's position and so un-fired it.
        /// </summary>
        public bool Fired { get; init; } = Fired;
    }
}
