using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using OblaRo.Extensions;
using OblaRo.Graphics.Animation;
using OblaRo.Logging;

namespace OblaRo.Graphics.Composition;

/// <summary>
/// Plays a <see cref="Playlist"/> on one host: composes each entry when its turn comes, attaches
/// it, starts its clock, holds it after its end and moves on to the next entry.
/// </summary>
public sealed class PlaylistOrchestrator : IDisposable
{
    /// <summary>
    /// How close to its end a scene's clock counts as ended; a scene no longer than this is not
    /// played.
    /// </summary>
    public static TimeSpan EndTolerance { get; } = TimeSpan.FromMilliseconds(40);

    private static readonly TimeSpan PollInterval = TimeSpan.FromMilliseconds(50);

    private readonly ICompositionHost _host;
    private readonly Timer _timer;
    private readonly object _gate = new();

    /// <summary>
    /// Bumped by every start and stop, so a compose that finishes after a later one began is
    /// dropped.
    /// </summary>
    private int _generation;

    private bool _isEntering;
    private long _clocksResetPass;
    private long? _holdStart;
    private (int Index, PlaylistScene Scene)? _staged;
    private bool _isDisposed;
    private int _isChecking;

    public PlaylistOrchestrator(ICompositionHost host)
    {
        _host = host;
        _timer = new Timer(_ => CheckEnd(), null, Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
    }

    /// <summary>Whether an entered scene starts playing without a play order.</summary>
    public bool AutoPlay { get; init; }

    /// <summary>Whether an ended scene moves on to the next entry without a next order.</summary>
    public bool AutoAdvance { get; init; } = true;

    /// <summary>The run's own state, handed to every scene it composes.</summary>
    public object? RunState { get; set; }

    /// <summary>Whether the next entry is composed and its media prefetched while a scene plays.</summary>
    public bool StageAhead { get; init; }

    /// <summary>How long after a scene enters the next one is staged.</summary>
    public TimeSpan StageDelay { get; init; }

    /// <summary>Whether a scene may enter with its transition; null lets every transition run.</summary>
    public Func<bool>? CanSceneEntranceRun { get; init; }

    public Playlist Playlist { get; private set; } = Playlist.Empty;

    /// <summary>The entry on screen, or -1 before the first start.</summary>
    public int EntryIndex { get; private set; } = -1;

    public PlaylistScene? CurrentScene { get; private set; }

    public bool IsRunning { get; private set; }

    /// <summary>Raised with the entry index each time an entry is entered.</summary>
    public event EventHandler<int>? SceneChanged;

    /// <summary>Raised with the entry index when an ended scene holds instead of moving on.</summary>
    public event EventHandler<int>? SceneHeld;

    public event EventHandler? HoldChanged;

    /// <summary>Raised when the last entry has ended and the run stops.</summary>
    public event EventHandler? Completed;

    /// <summary>
    /// Enters <paramref name="startIndex"/> of <paramref name="playlist"/>, composed with
    /// <paramref name="entering"/>, at <paramref name="startPosition"/> on its clock (its
    /// beginning when null). <paramref name="playOnReady"/> null follows <see cref="AutoPlay"/>
    /// and the scene's own setting.
    /// </summary>
    public void Start(Playlist playlist, int startIndex, SceneComposeContext? entering = null, TimeSpan? startPosition = null,
        bool? playOnReady = null, SceneTransition? transition = null)
    {
        lock (_gate)
        {
            Playlist = playlist;
            _staged = null;
        }

        if (playlist.Entries.IsEmpty)
        {
            Stop();
            return;
        }

        Enter(Math.Clamp(startIndex, 0, playlist.Entries.Length - 1), entering, startPosition, playOnReady, transition);
    }

    /// <summary>Moves on to the next entry, or completes the run after the last one.</summary>
    public void AdvanceToNextScene()
    {
        PlaylistScene? current;
        int next;
        (int Index, PlaylistScene Scene)? staged;
        lock (_gate)
        {
            if (_isDisposed || !IsRunning)
                return;

            current = CurrentScene;
            next = EntryIndex + 1;
            staged = _staged;
        }

        if (next >= Playlist.Entries.Length)
        {
            Stop();
            Completed?.Invoke(this, EventArgs.Empty);
            return;
        }

        var context = new SceneComposeContext { LinkedMedia = current?.LinkedMediaAtEnd, RunState = RunState };
        Enter(next, context, null, null, null, staged is { } s && s.Index == next ? s.Scene : null);
    }

    /// <summary>
    /// Swaps in a recomposed playlist, keeping the scene on screen as entry
    /// <paramref name="playingIndex"/>. Refused while an entry is still being composed.
    /// </summary>
    public bool ReplacePlaylist(Playlist playlist, int playingIndex)
    {
        lock (_gate)
        {
            if (_isDisposed || _isEntering)
                return false;

            Playlist = playlist;
            EntryIndex = Math.Min(playingIndex, playlist.Entries.Length - 1);
            _staged = null;
            return true;
        }
    }

    /// <summary>
    /// Shows <paramref name="scene"/> in place of the current one without touching the clocks.
    /// Refused when the run is not on a scene.
    /// </summary>
    public bool AdoptScene(PlaylistScene scene)
    {
        lock (_gate)
        {
            if (_isDisposed || !IsRunning || _isEntering || CurrentScene is null)
                return false;

            CurrentScene = scene;
        }

        _host.Attach(scene.Composition, AttachMode.PreserveClocks);
        return true;
    }

    /// <summary>The scene on screen and the position of the clock that drives it.</summary>
    public bool TryGetCurrentScene([NotNullWhen(true)] out PlaylistScene? scene, out TimeSpan position)
    {
        scene = CurrentScene;
        position = default;
        if (scene is null || !TryGetClock(scene, out var clock))
            return false;

        position = clock.Position;
        return true;
    }

    /// <summary>How long the ended scene has held, and how long it holds in all.</summary>
    public bool TryGetHold(out TimeSpan elapsed, out TimeSpan duration)
    {
        var start = _holdStart;
        elapsed = start is { } s ? Stopwatch.GetElapsedTime(s) : default;
        duration = start is null ? default : CurrentScene?.HoldAfterEnd ?? default;
        return start is not null;
    }

    public void Stop()
    {
        lock (_gate)
        {
            _generation++;
            IsRunning = false;
            _isEntering = false;
            _staged = null;
            _timer.Change(Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
        }

        EndHold();
    }

    public void Dispose()
    {
        Stop();
        lock (_gate)
            _isDisposed = true;
        _timer.Dispose();
    }

    private void Enter(int index, SceneComposeContext? context, TimeSpan? startPosition, bool? playOnReady,
        SceneTransition? transition, PlaylistScene? composed = null)
    {
        int generation;
        PlaylistEntry entry;
        lock (_gate)
        {
            if (_isDisposed)
                return;

            entry = Playlist.Entries[index];
            generation = ++_generation;
            EntryIndex = index;
            IsRunning = true;
            _isEntering = true;
        }

        EndHold();
        SceneChanged?.Invoke(this, index);
        EnterAsync(generation, index, entry, context ?? SceneComposeContext.Initial with { RunState = RunState }, startPosition, playOnReady,
            transition, composed).HandleFaulted(LogAspect.Presentation);
    }

    private async Task EnterAsync(int generation, int index, PlaylistEntry entry, SceneComposeContext context, TimeSpan? startPosition,
        bool? playOnReady, SceneTransition? transition, PlaylistScene? composed)
    {
        var scene = composed ?? await entry.ComposeScene(context, CancellationToken.None);
        var previous = _host.State;
        lock (_gate)
        {
            if (generation != _generation)
                return;

            CurrentScene = scene;
        }

        transition ??= scene.EntranceTransition;
        var composition = scene.Composition;
        var arm = default(SemanticKey?);
        // The shown content fades out over the incoming scene; content that plays media is cut.
        if (transition is { Duration.Ticks: > 0 } && CanSceneEntranceRun?.Invoke() != false
            && previous.Composition != Composition.Empty && SceneTransitions.CanFadeOutLive(previous.Composition.Root.Children))
        {
            var clock = ClockKeys.NewOneShot();
            composition = composition.WithOutgoingLayers(
                [new SceneTransitions.OutgoingContent(composition.Root.Id, previous.Composition.Root.Children, null)],
                transition.Duration, clock, replacesScene: true);
            if (composition.Tracks.Any(t => t.Clock == clock))
                arm = clock;
        }

        _host.Attach(composition, AttachMode.PreserveClocks);
        if (arm is { } armed)
            Send(new ArmClockMessage(armed));

        Send(new SeekMessage(startPosition ?? SceneTransitions.GetClockBegin(scene.Clock)));
        Send(playOnReady ?? (AutoPlay && scene.AutoPlayOnLoad) ? new PlayMessage() : new PauseMessage());
        lock (_gate)
        {
            // The scene's end is checked once its clock is reset: a render loop resets it in a
            // pass begun after the messages above, and until then shows the previous scene's.
            if (generation == _generation)
                (_isEntering, _clocksResetPass) = (false, _host is IRenderLoopHost loop ? loop.Stats.Total + 2 : 0);
        }
        _timer.Change(PollInterval, PollInterval);

        if (StageAhead && index + 1 < Playlist.Entries.Length)
            StageAsync(generation, index + 1, scene).HandleFaulted(LogAspect.Presentation);
    }

    /// <summary>Composes the next entry ahead of its turn and prefetches its media.</summary>
    private async Task StageAsync(int generation, int index, PlaylistScene current)
    {
        var entry = Playlist.Entries[index];
        await Task.Delay(StageDelay);
        if (generation != _generation)
            return;

        var context = new SceneComposeContext { LinkedMedia = current.LinkedMediaAtEnd, RunState = RunState };
        var next = await entry.ComposeScene(context, CancellationToken.None);
        lock (_gate)
        {
            if (generation != _generation)
                return;

            _staged = (index, next);
        }

        Send(new StagePrefetchMessage(next.Composition.PrefetchHints));
    }

    /// <summary>
    /// Ends the scene once its clock reaches its end: it holds for its hold time, then moves on
    /// when the run and the scene advance on their own, and otherwise keeps holding.
    /// </summary>
    private void CheckEnd()
    {
        // Timer callbacks may overlap; only one check runs at a time, so a scene advances once.
        if (Interlocked.Exchange(ref _isChecking, 1) == 1)
            return;

        try
        {
            CheckSceneEnd();
        }
        finally
        {
            Volatile.Write(ref _isChecking, 0);
        }
    }

    private void CheckSceneEnd()
    {
        var scene = CurrentScene;
        if (!IsRunning || _isEntering || scene is null || _host is IRenderLoopHost loop && loop.Stats.Total < _clocksResetPass)
            return;

        if (_holdStart is { } start)
        {
            if (AutoAdvance && scene.AutoAdvance && Stopwatch.GetElapsedTime(start) >= scene.HoldAfterEnd)
                AdvanceToNextScene();
            return;
        }

        if (!TryGetClock(scene, out var clock)
            || clock.Position < SceneTransitions.GetClockBegin(scene.Clock) + scene.Clock.Duration - EndTolerance)
            return;

        _holdStart = Stopwatch.GetTimestamp();
        HoldChanged?.Invoke(this, EventArgs.Empty);
        if (!AutoAdvance || !scene.AutoAdvance || scene.HoldAfterEnd > TimeSpan.Zero)
            SceneHeld?.Invoke(this, EntryIndex);
    }

    private void EndHold()
    {
        if (_holdStart is null)
            return;

        _holdStart = null;
        HoldChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>A media-driven scene follows its driver's clock; any other follows the cue clock.</summary>
    private bool TryGetClock(PlaylistScene scene, [NotNullWhen(true)] out PlaybackClockInfo? clock)
    {
        var clocks = _host.State.Clocks;
        clock = scene.Clock is SceneClock.Media && scene.Composition.MediaClockDriver is { } driver
            ? clocks.FindMedia(driver) ?? clocks.PrimaryMedia
            : clocks.Cue;
        return clock is not null;
    }

    private void Send(HostMessage message)
    {
        if (_host is IRenderLoopHost loop)
            loop.Post(message);
        else
            _host.Playback.ProcessMessages([message]);
    }
}
