using System.Collections.Immutable;
using OblaRo.Graphics.Composition;
using OblaRo.Graphics.Media;

namespace OblaRo.Graphics.Animation;

/// <summary>
/// The clocks of one host: the session clock, which always runs; the timeline and cue clocks;
/// one clock per time-based media visual; and one per one-shot track. The cue driver is the media
/// clock whose playback drives the cue.
/// </summary>
public class ClockManager
{
    private readonly TimeProvider _time;
    private readonly Dictionary<SemanticKey, Clock> _mediaClocks = [];
    private readonly Dictionary<SemanticKey, Clock> _oneShotClocks = [];
    private readonly HashSet<SemanticKey> _armedOneShots = [];
    private readonly HashSet<SemanticKey> _faultedSources = [];
    private bool _clipRangesEnabled = true;

    public ClockManager(TimeProvider? time = null)
    {
        _time = time ?? TimeProvider.System;
        Session = new Clock(ClockKeys.Session, ClockKind.Session, _time);
        Session.Play();
        Timeline = new Clock(ClockKeys.Timeline, ClockKind.Timeline, _time);
        Cue = new Clock(ClockKeys.Cue, ClockKind.Cue, _time);
    }

    /// <summary>Runs from construction and is never paused.</summary>
    public Clock Session { get; }

    public Clock Timeline { get; }

    public Clock Cue { get; }

    public IReadOnlyDictionary<SemanticKey, Clock> MediaClocks => _mediaClocks;

    /// <summary>The media visual whose clock drives the cue, if any.</summary>
    public SemanticKey? CueDriverKey { get; private set; }

    /// <summary>The cue driver's media clock, or null without a driver or a clock for it.</summary>
    public Clock? PrimaryMediaClock =>
        CueDriverKey is { } key && _mediaClocks.TryGetValue(key, out var clock) ? clock : null;

    /// <summary>
    /// Whether media clocks of clips are held to the clip's time range. Changing it updates every
    /// existing media clock.
    /// </summary>
    public bool ClipRangesEnabled
    {
        get => _clipRangesEnabled;
        set
        {
            if (_clipRangesEnabled == value)
                return;
            _clipRangesEnabled = value;
            foreach (var (key, clock) in _mediaClocks)
                clock.PlaybackRange = ClipRange(key);
        }
    }

    public void SetCueDriver(SemanticKey? key) => CueDriverKey = key;

    /// <summary>
    /// The media clock of a visual, created paused at zero the first time; a clip's clock is held
    /// to its range while <see cref="ClipRangesEnabled"/>.
    /// </summary>
    public Clock GetOrCreateMediaClock(SemanticKey key)
    {
        if (!_mediaClocks.TryGetValue(key, out var clock))
        {
            clock = new Clock(key, ClockKind.Media, _time) { PlaybackRange = ClipRange(key) };
            if (clock.PlaybackRange is { } range)
                clock.Seek(range.Begin);
            _mediaClocks.Add(key, clock);
        }
        return clock;
    }

    public bool RemoveMediaClock(SemanticKey key)
    {
        _faultedSources.Remove(key);
        return _mediaClocks.Remove(key);
    }

    private TimeRange? ClipRange(SemanticKey key) =>
        _clipRangesEnabled && key.TryGetMediaDescriptor(out var descriptor) && descriptor is MediaDescriptor.Clip { TimeRange.IsEmpty: false } clip
            ? clip.TimeRange
            : null;

    public bool IsSourceFaulted(SemanticKey key) => _faultedSources.Contains(key);

    /// <summary>Forgets a latched fault so the media may be started again.</summary>
    public void ClearSourceFault(SemanticKey key) => _faultedSources.Remove(key);

    /// <summary>
    /// Latches a fault on each media clock whose descriptor has a fault, adding the keys whose fault
    /// is new to <paramref name="newlyFaulted"/>. Once content is ready, a latched source that no
    /// longer faults has recovered and is released.
    /// </summary>
    public void UpdateFaultedSources(IReadOnlyList<MediaFault> faults, bool contentReady, List<SemanticKey> newlyFaulted)
    {
        foreach (var key in _mediaClocks.Keys)
        {
            var faulted = key.TryGetMediaDescriptor(out var descriptor) && faults.Any(f => f.Descriptor == descriptor);
            if (faulted)
            {
                if (_faultedSources.Add(key))
                    newlyFaulted.Add(key);
            }
            else if (contentReady)
            {
                _faultedSources.Remove(key);
            }
        }
    }

    /// <summary>
    /// Keeps one clock per one-shot track of the composition: new ones are created paused at zero,
    /// those whose track is gone are dropped.
    /// </summary>
    public void BindOneShotClocks(Composition.Composition composition)
    {
        var keys = composition.Tracks.Select(t => t.Clock).Where(ClockKeys.IsOneShot).ToHashSet();
        foreach (var key in _oneShotClocks.Keys.Where(k => !keys.Contains(k)).ToList())
        {
            _oneShotClocks.Remove(key);
            _armedOneShots.Remove(key);
        }
        foreach (var key in keys)
        {
            if (!_oneShotClocks.ContainsKey(key))
                _oneShotClocks.Add(key, new Clock(key, ClockKind.OneShot, _time));
        }
    }

    /// <summary>Marks a one-shot clock to start with the next good frame.</summary>
    public void ArmOneShotClock(SemanticKey key)
    {
        if (_oneShotClocks.ContainsKey(key))
            _armedOneShots.Add(key);
    }

    /// <summary>Starts every armed one-shot clock from zero.</summary>
    public void StartOneShotClocks()
    {
        foreach (var key in _armedOneShots)
        {
            var clock = _oneShotClocks[key];
            clock.Seek(TimeSpan.Zero);
            clock.Play();
        }
        _armedOneShots.Clear();
    }

    /// <summary>
    /// Every clock at this instant: timeline, cue and session first, then media and one-shot clocks.
    /// </summary>
    public ClockSnapshot Snapshot()
    {
        var clocks = ImmutableArray.CreateBuilder<PlaybackClockInfo>(3 + _mediaClocks.Count + _oneShotClocks.Count);
        clocks.Add(Info(Timeline));
        clocks.Add(Info(Cue));
        clocks.Add(Info(Session));
        foreach (var clock in _mediaClocks.Values)
            clocks.Add(Info(clock));
        foreach (var clock in _oneShotClocks.Values)
            clocks.Add(Info(clock));
        return new ClockSnapshot(clocks.MoveToImmutable(), CueDriverKey);
    }

    private PlaybackClockInfo Info(Clock clock)
    {
        var position = clock.Position;
        return new PlaybackClockInfo(
            clock.Id,
            clock.Key,
            clock.Kind,
            position,
            clock.Duration,
            clock.Rate,
            clock.IsRunning,
            clock.PlaybackRange,
            clock.IsSeekSettling,
            _faultedSources.Contains(clock.Key),
            clock.Duration is { } duration && position >= duration);
    }
}
