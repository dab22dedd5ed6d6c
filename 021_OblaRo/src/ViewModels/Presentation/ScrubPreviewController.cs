using System.Collections.Immutable;
using System.Diagnostics;

using OblaRo.Graphics;
using OblaRo.Graphics.Composition;
using OblaRo.Graphics.Media;
using OblaRo.Graphics.Media.Prefetch;
using OblaRo.Logging;
using OblaRo.Presentation.Composition;
using OblaRo.Spatial;

namespace OblaRo.ViewModels.Presentation;

/// <summary>
/// Serves responsive preview frames for a <em>live</em> composition that is paused, by seeking a
/// separate off-screen <see cref="IPresentationHost"/> rather than the one driving output.
/// </summary>
public sealed class ScrubPreviewController : IDisposable
{
    private readonly Func<IPresentationHost> _hostFactory;
    private readonly ScrubPreviewOptions _options;

    // Latest-wins: a newer request overwrites this and displaces an older one mid-flight, so a
    // drag costs one seek per distinct frame rather than a backlog.
    private PreviewRequest? _pending;

    private readonly SemaphoreSlim _signal = new(0);
    private readonly CancellationTokenSource _cts = new();
    private Task? _worker;

    // Owned by the worker thread. Nothing else may touch these.
    private IPresentationHost? _host;
    private Composition? _attached;
    private Composition? _attachedStripped;
    private SemanticKey? _postedKey;
    private bool _postedAnyKey;
    private long _lastSeekTimestamp;

    // Shared between the worker and the preview host's event handlers.
    private readonly object _readyGate = new();
    private TimeSpan? _awaitedPosition;
    private SemanticKey? _awaitedKey;
    private bool _seekApplied;
    private bool _frameShown;
    private TimeSpan? _servedPosition;
    private int _ready;
    private int _hostAlive;

    // Guards the tracked host, the idle source and the worker start.
    private readonly object _gate = new();
    private IRenderLoopHost? _live;
    private TimeSpan? _lastPosition;
    private Composition? _lastRequestedComposition;

    // Nonzero once disposed.
    private int _disposed;

    // Resolves only once the worker has exhausted its pending request and is about to block, so a
    // test drives the controller deterministically instead of sleeping and hoping.
    private TaskCompletionSource _idle = CompletedIdle();

    public ScrubPreviewController(Func<IPresentationHost> hostFactory, ScrubPreviewOptions? options = null)
    {
        _hostFactory = hostFactory;
        _options = options ?? new ScrubPreviewOptions();
    }

    /// <summary>Fires whenever the preview host is created or released. <c>null</c> means released.</summary>
    public event Action<IPresentationHost?>? HostChanged;

    /// <summary>
    /// Fires when the preview host's visible content changes between showing the current
    /// request's frame and not.
    /// </summary>
    public event Action<bool>? ReadyChanged;

    /// <summary>Whether the preview currently shows the most recent request's resolved frame.</summary>
    public bool IsReady => Volatile.Read(ref _ready) != 0;

    /// <summary>
    /// Whether an off-screen render device currently exists.
    /// </summary>
    public bool IsHostAlive => Volatile.Read(ref _hostAlive) != 0;

    /// <summary>
    /// Resolves once every request made so far has been served and the worker is idle.
    /// </summary>
    public Task WhenIdle()
    {
        // Read under _gate because Request swaps the source under the same lock.
        lock (_gate) return _idle.Task;
    }

    /// <summary>
    /// Routes dragging of <paramref name="live"/> through the preview. Idempotent; switching to a
    /// different host detaches from the previous one first.
    /// </summary>
    public void Track(IRenderLoopHost live)
    {
        lock (_gate)
        {
            if (ReferenceEquals(_live, live)) return;
            if (_live is { } previous) previous.StateChanged -= Live_StateChanged;
            _live = live;
            live.StateChanged += Live_StateChanged;
        }
    }

    /// <summary>
    /// Stops watching and releases the retained position.
    /// </summary>
    public void Untrack()
    {
        lock (_gate)
        {
            if (_live is { } previous)
            {
                previous.StateChanged -= Live_StateChanged;
                _live = null;
            }
        }
        Request(null);
    }

    private void Live_StateChanged(object? sender, EventArgs e)
    {
        if (_lastPosition is not { } position) return;
        // Only a change of composition triggers a re-request at the retained position; other state
        // changes leave the preview as it is.
        if (sender is IRenderLoopHost host && !ReferenceEquals(host.State.Composition, _lastRequestedComposition))
            Request(position);
    }

    /// <summary>
    /// Requests a preview at <paramref name="position"/>. <c>null</c>, or a live host with no
    /// composition, cancels any pending request and the retained position.
    /// </summary>
    public void Request(TimeSpan? position)
    {
        if (Volatile.Read(ref _disposed) != 0) return;

        if (position is null)
        {
            _lastPosition = null;
            Interlocked.Exchange(ref _pending, null);
            return;
        }

        IRenderLoopHost? source;
        lock (_gate) source = _live;
        if (source is null) return;

        Composition composition = source.State.Composition;
        // Empty compositions are ignored, and the retained position is kept.
        if (ReferenceEquals(composition, Composition.Empty)) return;

        SemanticKey? mediaKey = source.Playback?.ControlledMediaKey;

        _lastPosition = position;
        _lastRequestedComposition = composition;

        lock (_gate)
        {
            // A completed idle task is replaced so that awaiters see the new request as work still
            // to do; one that is not yet completed is reused.
            if (_idle.Task.IsCompleted)
                _idle = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);

            Interlocked.Exchange(ref _pending, new PreviewRequest(position.Value, composition, mediaKey,
                source.Aspect, source.CropToContent));

            // Only one worker is ever started; later requests just signal it. It is created under
            // _gate so two callers cannot both start one.
            _worker ??= Task.Run(() => RunAsync(_cts.Token));
        }
        // Release comes after the request is stored, so the worker always finds it when it wakes.
        _signal.Release();
    }

    private async Task RunAsync(CancellationToken ct)
    {
        try
        {
            while (true)
            {
                // Waking without a signal means IdleTimeout passed with no requests, so the idle
                // host is released; a later request creates a new one.
                bool signalled = await _signal.WaitAsync(_options.IdleTimeout, ct).ConfigureAwait(false);

                var request = Interlocked.Exchange(ref _pending, null);

                // Each queued Release wakes the loop once, but only the latest request survives,
                // so the extra wakes find nothing pending and just report idle.
                if (request is null)
                {
                    if (!signalled) await ReleaseHost().ConfigureAwait(false);
                    SignalIdle();
                    continue;
                }

                try
                {
                    await Serve(request, ct).ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    // Cancellation caused by shutdown ends the loop; the general handler below
                    // would only release the host and keep looping.
                    throw;
                }
                catch (Exception ex)
                {
                    // A failed serve must not strand the worker: drop the host so the next request
                    // recreates it from scratch.
                    _ = ex;
                    await ReleaseHost().ConfigureAwait(false);
                }

                // Idle is reported only when nothing newer is queued, so WhenIdle never resolves
                // between back-to-back requests.
                if (Volatile.Read(ref _pending) is null) SignalIdle();
            }
        }
        catch (OperationCanceledException) { }
        finally
        {
            // The host is always torn down on exit, whether the loop ended through cancellation or
            // through an error.
            await ReleaseHost().ConfigureAwait(false);
            SignalIdle();
        }
    }

    private async Task Serve(PreviewRequest request, CancellationToken ct)
    {
        var host = _host ?? CreateHost();

        // Attaching resets the transport clock to segment-relative zero, so after it every
        // position below is track time and the seek needs no translation.
        if (!ReferenceEquals(_attached, request.Composition))
        {
            // Cleared first so that, if Attach throws, the next serve attaches again instead of
            // treating the composition as attached.
            _attached = null;
            _servedPosition = null;
            SetReady(false);

            host.Aspect = request.Aspect;
            host.CropToContent = request.CropToContent;

            // Real hints name paths and packs that do not exist in this process, which would
            // resolve and open a second media session and possibly rewire an attachment mid-serve.
            var stripped = request.Composition with
            {
                PrefetchHints = ImmutableArray<PrefetchHint>.Empty,
                NavigationHints = NavigationHints.Empty,
            };
            _attachedStripped = stripped;
            host.Attach(stripped, AttachMode.PreserveClocks);
            // Recorded only after Attach returns, so a failed attach is retried on the next
            // request.
            _attached = request.Composition;
        }

        // The controlled media key is posted on a fresh host even when it is null, because
        // _postedAnyKey is cleared in CreateHost.
        if (!_postedAnyKey || _postedKey != request.MediaKey)
        {
            host.Post(new SetControlledMediaMessage(request.MediaKey));
            _postedKey = request.MediaKey;
            _postedAnyKey = true;
        }

        if (!await PaceSeek(ct).ConfigureAwait(false)) return;

        // Ready tracking restarts only for a new position; repeating the same position keeps any
        // frame already confirmed as shown.
        if (_servedPosition != request.Position)
        {
            _servedPosition = request.Position;
            BeginAwait(request.Position, request.MediaKey);
        }

        host.Post(new SeekMessage(request.Position, _options.SeekPrecision));

        // The exact refinement is skipped when it is switched off or when the first seek was
        // already exact, so exact seeks are never posted twice.
        if (!_options.RefineToExact || _options.SeekPrecision == SeekPrecision.Exact) return;
        // The rest period gives the quick seek time to show something before the slower exact one
        // replaces it; a newer request during the rest cancels the refinement.
        if (!await Rest(ct).ConfigureAwait(false)) return;
        if (!await PaceSeek(ct).ConfigureAwait(false)) return;

        // The second message supersedes the first engine-side, which gives up the in-flight
        // keyframe rebuild for the exact one at the acquire boundary.
        host.Post(new SeekMessage(request.Position, SeekPrecision.Exact));
    }

    private IPresentationHost CreateHost()
    {
        var host = _hostFactory();
        host.Name = "Scrub preview";
        host.OutputHeight = _options.OutputHeight;
        host.ShowsChrome = false;
        host.Playback.IsMuted = true;
        host.Playback.Volume = 0f;
        host.StateChanged += PreviewHost_StateChanged;
        host.ClockTicked += PreviewHost_ClockTicked;
        host.StartRenderLoop();
        _host = host;

        _postedAnyKey = false;
        _postedKey = null;

        // Written before the subscriber hears about the host, so a callback reading IsHostAlive
        // from inside HostChanged already sees it.
        Volatile.Write(ref _hostAlive, 1);
        HostChanged?.Invoke(host);
        return host;
    }

    private void BeginAwait(TimeSpan position, SemanticKey? key)
    {
        lock (_readyGate)
        {
            _awaitedPosition = position;
            _awaitedKey = key;
            _seekApplied = false;
            _frameShown = false;
        }
        SetReady(false);
    }

    private void PreviewHost_StateChanged(object? sender, EventArgs e)
    {
        if (sender is IPresentationHost host) EvaluateReady(host, host.State.Clocks);
    }

    private void PreviewHost_ClockTicked(object? sender, ClockSnapshot clocks)
    {
        if (sender is IPresentationHost host) EvaluateReady(host, clocks);
    }

    /// <summary>
    /// Decides whether the frame being shown is the awaited one.
    ///
    /// <para>A pass counts only after its seek has been applied (position matches) and then a
    /// rendered frame is on screen.</para>
    /// </summary>
    private void EvaluateReady(IPresentationHost host, ClockSnapshot clocks)
    {
        var state = host.State;
        // Compare against the stripped composition actually attached, not the request it derives from.
        if (!state.ContentReady || !ReferenceEquals(state.Composition, _attachedStripped))
        {
            SetReady(false);
            return;
        }

        TimeSpan? awaited;
        SemanticKey? awaitedKey;
        bool seekApplied, frameShown;
        lock (_readyGate)
        {
            awaited = _awaitedPosition;
            awaitedKey = _awaitedKey;
            seekApplied = _seekApplied;
            frameShown = _frameShown;
        }
        if (awaited is not { } expected)
        {
            SetReady(false);
            return;
        }

        if (frameShown)
        {
            SetReady(true);
            return;
        }

        // The awaited media's clock, falling back to the primary one.
        var media = (awaitedKey is { } k ? clocks.FindMedia(k) : null)
                    ?? clocks.PrimaryMedia;

        if (media is not null)
        {
            if (!seekApplied)
            {
                var target = expected;
                // The requested position is clamped to the media's playback range because the
                // engine lands on the range edge, so an out-of-range request would otherwise never
                // match.
                if (media.PlaybackRange is { } range) target = Clamp(expected, range.Begin, range.End);

                // A settling clock counts as applied because the seek has already reached the
                // track, even though Position is still moving toward the target.
                if (media.IsSeekSettling || media.Position == target)
                    lock (_readyGate) _seekApplied = seekApplied = true;
            }

            // Otherwise the seek has not been applied to the attached track yet, and any frame
            // beneath it is older content showing through.
            if (!seekApplied || media.IsSeekSettling)
            {
                SetReady(false);
                return;
            }
        }

        // Every active player must hold a frame for the decision to count.
        foreach (var player in host.ActivePlayers)
        {
            if (!player.HasCurrentFrame)
            {
                SetReady(false);
                return;
            }
        }

        // The position is checked again under the lock because a new BeginAwait may have replaced
        // it since the snapshot; a stale pass must not mark the new position as shown.
        lock (_readyGate)
        {
            // Record that this position's frame is on screen so a later evaluation takes the
            // fast path.
            if (_awaitedPosition == expected) _frameShown = true;
        }
        SetReady(true);
    }

    private static TimeSpan Clamp(TimeSpan value, TimeSpan min, TimeSpan max) =>
        value < min ? min : value > max ? max : value;

    private void SetReady(bool ready)
    {
        var flag = ready ? 1 : 0;
        // Fires only on a real transition, so repeated evaluations with the same result raise no
        // event.
        if (Interlocked.Exchange(ref _ready, flag) != flag) ReadyChanged?.Invoke(ready);
    }

    private async Task<bool> PaceSeek(CancellationToken ct)
    {
        var last = _lastSeekTimestamp;
        if (last != 0)
        {
            var elapsed = Stopwatch.GetElapsedTime(last);
            if (elapsed < _options.SeekInterval)
            {
                await Task.Delay(_options.SeekInterval - elapsed, ct).ConfigureAwait(false);
                if (Volatile.Read(ref _pending) is not null) return false;
            }
        }
        _lastSeekTimestamp = Stopwatch.GetTimestamp();
        return true;
    }

    private async Task<bool> Rest(CancellationToken ct)
    {
        // Sliced, so a drag that moved on mid-settle is noticed.
        var slice = TimeSpan.FromMilliseconds(Math.Max(5, Math.Min(25, _options.RestDelay.TotalMilliseconds)));
        var waited = TimeSpan.Zero;
        while (waited < _options.RestDelay)
        {
            if (Volatile.Read(ref _pending) is not null) return false;
            await Task.Delay(slice, ct).ConfigureAwait(false);
            waited += slice;
        }
        return Volatile.Read(ref _pending) is null;
    }

    private async Task ReleaseHost()
    {
        _attached = null;
        _attachedStripped = null;
        SetReady(false);
        lock (_readyGate)
        {
            _awaitedPosition = null;
            _seekApplied = false;
            _frameShown = false;
        }
        _servedPosition = null;

        if (_host is not { } host) return;
        _host = null;
        Volatile.Write(ref _hostAlive, 0);

        // Unsubscribed before the async teardown so that no late callbacks run ready evaluation
        // against a released host.
        host.StateChanged -= PreviewHost_StateChanged;
        host.ClockTicked -= PreviewHost_ClockTicked;
        HostChanged?.Invoke(null);

        try
        {
            // Detach strictly before stop, and both before dispose. Each wait is bounded so a
            // stuck render device cannot hang the worker.
            if (await WaitBounded(host.DetachAsync(), "detach").ConfigureAwait(false))
                await WaitBounded(host.StopRenderLoop(), "stop").ConfigureAwait(false);

            if (host is IDisposable disposable) disposable.Dispose();
        }
        catch (Exception ex)
        {
            Log.Warning($"Scrub preview host release failed: {ex.GetType().Name}: {ex.Message}",
                LogAspect.Playback, ex.ToString());
        }
    }

    /// <summary>
    /// Awaits a teardown step against a bounded gate. Returns whether it finished in time.
    /// Only ever used for the preview host, which must never block this process's lifetime.
    /// </summary>
    private async Task<bool> WaitBounded(Task step, string what)
    {
        var finished = await Task.WhenAny(step, Task.Delay(_options.ReleaseTimeout)).ConfigureAwait(false);
        if (ReferenceEquals(finished, step))
        {
            await step.ConfigureAwait(false);
            return true;
        }

        Log.Warning($"Scrub preview host did not {what} within {_options.ReleaseTimeout.TotalSeconds:0.#} s; " +
                    "releasing it anyway.", LogAspect.Playback);
        // Observes a late fault so an abandoned step never raises an unobserved task exception.
        step.ContinueWith(static t => t.Exception, TaskContinuationOptions.OnlyOnFaulted);
        return false;
    }

    private void SignalIdle()
    {
        lock (_gate) _idle.TrySetResult();
    }

    private static TaskCompletionSource CompletedIdle()
    {
        var source = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        source.SetResult();
        return source;
    }

    /// <summary>
    /// Detaches control tracking and stops the worker.
    /// </summary>
    public void Dispose()
    {
        // Only the first call does anything; repeated calls return at once.
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
        Untrack();
        _cts.Cancel();

        Task? worker;
        lock (_gate) worker = _worker;
        // With no worker started, nothing is using the handles, so they are disposed straight
        // away.
        if (worker is null)
        {
            _cts.Dispose();
            _signal.Dispose();
            return;
        }

        // Disposing the wait handles while the worker still holds them in WaitAsync turns a
        // clean cancellation into an ObjectDisposedException on a fire-and-forget task.
        worker.ContinueWith(_ =>
        {
            _cts.Dispose();
            _signal.Dispose();
        }, TaskScheduler.Default);
    }

    private sealed record PreviewRequest(TimeSpan Position, Composition Composition, SemanticKey? MediaKey,
        Aspect Aspect, bool CropToContent);
}
