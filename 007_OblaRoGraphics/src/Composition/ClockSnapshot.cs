using OblaRo.Graphics.Animation;

namespace OblaRo.Graphics.Composition;

/// <summary>
/// Immutable, format-agnostic snapshot of every PlaybackClock the Director's
/// engine tracks. Sits alongside the Composition in <see cref="CompositionState"/>
/// so authored-timing inspection tools (/timing route, console clock readouts)
/// consume a single source of truth across both player formats.
///
/// <see cref="DriverMediaKey"/> names the media element that controls
/// temporal progression.
/// </summary>
public sealed record ClockSnapshot(
    System.Collections.Immutable.ImmutableArray<PlaybackClockInfo> Clocks,
    SemanticKey? DriverMediaKey = null)
{
    public static ClockSnapshot Empty { get; } =
        new(System.Collections.Immutable.ImmutableArray<PlaybackClockInfo>.Empty);

    // Single backing field for the three well-known lookups (PrimaryMedia,
    // Timeline, Cue). Each value is nullable. Built at construction and rebuilt
    // whenever Clocks or DriverMediaKey is re-initialised, so the per-tick
    // property getters don't rescrape Clocks on every call.
    private readonly (
        PlaybackClockInfo? PrimaryMedia,
        PlaybackClockInfo? Timeline,
        PlaybackClockInfo? Cue) _wellKnown = ResolveWellKnown(Clocks, DriverMediaKey);

    private readonly System.Collections.Immutable.ImmutableArray<PlaybackClockInfo> _clocks = Clocks;
    private readonly SemanticKey? _driverMediaKey = DriverMediaKey;

    public System.Collections.Immutable.ImmutableArray<PlaybackClockInfo> Clocks
    {
        get => _clocks;
        init
        {
            _clocks = value;
            _wellKnown = ResolveWellKnown(_clocks, _driverMediaKey);
        }
    }

    public SemanticKey? DriverMediaKey
    {
        get => _driverMediaKey;
        init
        {
            _driverMediaKey = value;
            _wellKnown = ResolveWellKnown(_clocks, _driverMediaKey);
        }
    }

    /// <summary>
    /// Clock driving the cue timeline. Prefers the media element whose
    /// authored key matches <see cref="DriverMediaKey"/> when present,
    /// otherwise falls back to the first Media-kind entry. Null when the
    /// snapshot holds no media clock.
    /// </summary>
    public PlaybackClockInfo PrimaryMedia => _wellKnown.PrimaryMedia!;

    /// <summary>
    /// Look up a specific media element's clock by its authored key.
    /// Returns null when no media clock matches.
    /// </summary>
    public PlaybackClockInfo? FindMedia(SemanticKey key)
    {
        var media = this.Clocks;
        for (int i = 0; i < media.Length; i++)
        {
            ref readonly var candidate = ref media.ItemRef(i);
            // Only Media-kind entries match, and the first in array order wins when keys repeat.
            if (candidate.Kind == ClockKind.Media && candidate.Key == key)
                return candidate;
        }

        return null;
    }

    /// <summary>
    /// Clock driving non-media composition timing. Prefers a Timeline-kind
    /// entry when present, otherwise falls back to <see cref="PrimaryMedia"/>
    /// so callers don't need to special-case the single-clock snapshot.
    /// </summary>
    public PlaybackClockInfo Timeline => _wellKnown.Timeline ?? _wellKnown.PrimaryMedia!;

    /// <summary>
    /// Clock driving cue-local renderer animation and voice animation
    /// events. Prefers a Cue-kind entry and falls back to
    /// <see cref="PrimaryMedia"/> for single-clock pre-rendered streams.
    /// </summary>
    public PlaybackClockInfo Cue => _wellKnown.Cue ?? _wellKnown.PrimaryMedia!;

    /// <summary>
    /// Reports whether the driver key or any clock entry other than the
    /// Media and Timeline clocks differs from <paramref name="previous"/>.
    /// Media and Timeline clocks are skipped here; their drift, seeks and
    /// rate changes are left to the projector's per-frame edge detection
    /// (mediaClockDrifted / rateChanged).
    /// </summary>
    public bool HasClockStateChangesFrom(ClockSnapshot previous)
    {
        // A driver switch counts as a change even when every clock entry matches.
        if (DriverMediaKey != previous.DriverMediaKey)
            return true;

        var thisClocks = this.Clocks;
        var prevClocks = previous.Clocks;
        // Walks both arrays in order, skipping Media and Timeline entries on each side
        // independently, then compares the remaining entries pairwise. Example: [Media, Cue A]
        // against [Timeline, Media, Cue A] is unchanged, but [Cue A, Cue B] against [Cue B, Cue A]
        // counts as changed.
        int i = 0, j = 0;
        while (true)
        {
            while (i < thisClocks.Length && thisClocks[i].Kind is ClockKind.Media or ClockKind.Timeline)
                i++;
            while (j < prevClocks.Length && prevClocks[j].Kind is ClockKind.Media or ClockKind.Timeline)
                j++;
            bool thisEnd = i >= thisClocks.Length;
            bool prevEnd = j >= prevClocks.Length;
            // If one side runs out first, an entry was added or removed. If both run out together,
            // nothing changed.
            if (thisEnd || prevEnd)
                return !(thisEnd && prevEnd);

            // Record value equality, so a change to any field, such as Position or IsRunning,
            // reports a change.
            if (thisClocks[i] != prevClocks[j])
                return true;

            i++;
            j++;
        }
    }

    /// <summary>
    /// The first entry of each kind wins. For the media slot, a Media entry whose key equals the
    /// driver key beats the first Media entry. With no match it falls back to the first Media
    /// entry, or to null when there is no Media entry.
    /// </summary>
    private static (PlaybackClockInfo?, PlaybackClockInfo?, PlaybackClockInfo?) ResolveWellKnown(
        System.Collections.Immutable.ImmutableArray<PlaybackClockInfo> clocks,
        SemanticKey? driverKey)
    {
        PlaybackClockInfo? keyed = null;
        PlaybackClockInfo? firstMedia = null;
        PlaybackClockInfo? timeline = null;
        PlaybackClockInfo? cue = null;
        for (int i = 0; i < clocks.Length; i++)
        {
            ref readonly var clock = ref clocks.ItemRef(i);
            switch (clock.Kind)
            {
                case ClockKind.Media:
                    firstMedia ??= clock;
                    // The keyed-is-null check keeps the earliest match when several Media entries
                    // share the driver key.
                    if (driverKey is { } key
                        && clock.Key == key
                        && keyed is null)
                    {
                        keyed = clock;
                    }
                    break;
                case ClockKind.Timeline:
                    timeline ??= clock;
                    break;
                case ClockKind.Cue:
                    cue ??= clock;
                    break;
            }
        }
        return (keyed ?? firstMedia, timeline, cue);
    }
}
