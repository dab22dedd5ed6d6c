/*
 * Manages a scene's load and unload lifecycle as a state machine guarded by SyncLock, alongside a
 * local timeline that spans the scene's duration. Load and Unload each decide under the lock
 * whether to start work, join an operation already running through its TaskCompletionSource, or
 * first finish the opposite operation. They then run the virtual OnLoad or OnUnload outside the
 * lock and record the outcome under the lock again. Concurrent callers share one load or unload,
 * and a failure or cancellation by the starting caller moves the scene to Error and releases
 * waiters. Unload cancels a running load through a linked token source and waits for it before
 * unloading.
 */
using OblaRo.Extensions;
using OblaRo.Logging;
using OblaRo.Services;
using System.Numerics;

namespace OblaRo.Drawing.Animation;

public class SceneAnimation : Animation {

    private enum SceneState {
        NotLoaded,
        Loading,
        Loaded,
        Unloading,
        Error
    }

    /// <summary>
    /// Exists only while the state is Loading; it is linked to the caller's token so Unload can
    /// cancel a running OnLoad, and the load owner disposes and clears it on success, failure or
    /// cancellation.
    /// </summary>
    private CancellationTokenSource? _linkedLoadCts;
    private SceneState _state = SceneState.NotLoaded;

    /// <summary>
    /// Tracks the task that is currently loading this scene.
    /// Prevents duplicate loads while allowing multiple listeners to await completion.
    /// Null when scene is not loading or already loaded.
    /// </summary>
    private TaskCompletionSource<object>? _loadTcs;

    /// <summary>
    /// Tracks the task that is currently unloading this scene.
    /// Prevents duplicate unloads while allowing multiple listeners to await completion.
    /// Null when scene is not unloading or already unloaded.
    /// </summary>
    private TaskCompletionSource<object>? _unloadTcs;

    /// <summary>
    /// Scene-local clock: both its offset and its source span zero to the scene's duration, so a
    /// Range lasting 15 s gives a 15 s local timeline.
    /// </summary>
    public OffsetTimeline SceneTimeline { get; } = new();

    public SceneAnimation(TimeRange range, int index, ScriptCanvas canvas) {
        Index = index;
        Range = range;
        Canvas = canvas;
        SceneTimeline.SetOffset(TimeSpan.Zero, range.Duration);
        SceneTimeline.Source = new Timeline(false, new TimeRange(TimeSpan.Zero, range.Duration));
    }

    public bool IsLoaded => _state == SceneState.Loaded;

    /// <summary>
    /// Gets the zero-based index of the scene.
    /// </summary>
    public int Index { get; }

    /// <summary>
    /// Gets the canvas context associated with a scene.
    /// </summary>
    public ICanvasContext CanvasContext => Canvas.CanvasContext;

    public ScriptCanvas Canvas { get; }

    public virtual bool IsAutoAdvance { get; set; }

    /// <summary>
    /// Gets the <see cref="TimeRange"/> that defines when a scene is visible in the timeline.
    /// </summary>
    public TimeRange Range { get; }

    /// <summary>
    /// A caller cancelled before entry gets the exception thrown here; after this point, failures
    /// and cancellations are caught below and recorded in state and in the shared task rather than
    /// rethrown.
    /// </summary>
    public async Task Load(ICaseContext caseContext, CancellationToken token = default) {
        Task? existingLoadTask = null;
        Task? newLoadTask = null;
        Task? unloadTask = null;
        TaskCompletionSource<object>? tcs = null;

        token.ThrowIfCancellationRequested();

        try {

            using (var l = TimedLocker.Lock(SyncLock)) {
                switch(_state) {
                    // An Error scene is unloaded first, then loaded again by the recursive call
                    // further down.
                    case SceneState.Error:
                        unloadTask = Unload();
                        break;
                    case SceneState.Loaded:
                        return;
                    case SceneState.Loading:
                        existingLoadTask = _loadTcs?.Task;
                        Guard.IsNotNull(existingLoadTask);
                        break;
                    case SceneState.Unloading:
                        unloadTask = _unloadTcs?.Task;
                        Guard.IsNotNull(unloadTask);
                        break;
                    case SceneState.NotLoaded:
                        _state = SceneState.Loading;
                        Guard.IsNull(_linkedLoadCts);
                        Guard.IsNull(_loadTcs);

                        // A non-null tcs marks this call as the owner, and only the owner
                        // completes or faults _loadTcs. RunContinuationsAsynchronously keeps
                        // waiters' continuations from running inline on the thread that completes
                        // the task.
                        _linkedLoadCts = CancellationTokenSource.CreateLinkedTokenSource(token);
                        _loadTcs = new(TaskCreationOptions.RunContinuationsAsynchronously);
                        tcs = _loadTcs;
                        break;
                    default:
                        Guard.ThrowUnexpected();
                        break;
                }
            }

            // NB: load is designed to be cancelled
            if(tcs is not null) {
                // Started outside the lock with the linked token, so a Cancel issued by Unload
                // reaches OnLoad.
                newLoadTask = OnLoad(caseContext, _linkedLoadCts!.Token);
            }

            // If the caller cancels after OnLoad has started, the owner's catch below moves the
            // scene to Error and cancels the shared task.
            token.ThrowIfCancellationRequested();

            if(unloadTask is not null) {
                // A failed unload leaves the scene in Error, so the reload is skipped.
                await unloadTask;
                // A failed unload leaves the scene in Error, and it is not retried here.
                bool unloaded;
                using (var l = TimedLocker.Lock(SyncLock)) {
                    unloaded = _state != SceneState.Error;
                }
                if(unloaded) {
                    // The recursive call re-enters the switch, normally finding NotLoaded and
                    // becoming the owner, unless another caller got there first.
                    await Load(caseContext, token);
                }
            } else {
                token.ThrowIfCancellationRequested();
                if(existingLoadTask is not null) {
                    // A non-owner waits for the owner's outcome; if that task faults or is
                    // cancelled, the catch below leaves state alone because tcs is null.
                    await existingLoadTask;
                } else {
                    Guard.IsNotNull(newLoadTask);
                    await newLoadTask;
                    using (var l = TimedLocker.Lock(SyncLock)) {
                        // The state cannot leave Loading except through this owner, so anything
                        // else indicates a broken invariant.
                        Guard.AreEqual(_state, SceneState.Loading);
                        _state = SceneState.Loaded;
                        _loadTcs!.TrySetResult(null!);
                        _loadTcs = null!;
                        _linkedLoadCts!.Dispose();
                        _linkedLoadCts = null;
                        tcs = null;
                    }
                    // Runs outside the lock, after the state is already Loaded.
                    OnTimelineChanged();
                }
            }
        } catch (OperationCanceledException) {
            using (var l = TimedLocker.Lock(SyncLock)) {
                // if the load is cancelled, ensure we release anyone who is awaiting load.
                if (tcs is not null && tcs == _loadTcs) {
                    _state = SceneState.Error;
                    _loadTcs?.TrySetCanceled();
                    _loadTcs = null!;
                    _linkedLoadCts!.Dispose();
                    _linkedLoadCts = null;
                }
            }
        } catch (Exception ex) {
            using (var l = TimedLocker.Lock(SyncLock)) {
                // if the load fails, ensure we release anyone who is awaiting load.
                if (tcs is not null && tcs == _loadTcs) {
                    _state = SceneState.Error;
                    _loadTcs.TrySetException(ex);
                    _loadTcs = null!;
                    _linkedLoadCts!.Dispose();
                    _linkedLoadCts = null;
                }
            }
        }
    }

    /// <summary>
    /// NotLoaded returns at once; Unloading joins the running unload; Loading cancels the load,
    /// waits, then retries; Loaded or Error starts a new unload.
    /// </summary>
    public async Task Unload() {
        Task? existingUnloadTask = null;
        Task? loadTask = null;
        TaskCompletionSource<object>? newUnloadTcs = null;

        try {

            using (var l = TimedLocker.Lock(SyncLock)) {
                switch (_state) {
                    case SceneState.NotLoaded:
                        return;
                    case SceneState.Unloading:
                        existingUnloadTask = _unloadTcs?.Task;
                        Guard.IsNotNull(existingUnloadTask);
                        break;
                    case SceneState.Loading:
                        loadTask = _loadTcs?.Task;
                        // Cancellation is requested under the lock. For example, a load that
                        // observes it ends in Error, and the retry below then unloads from Error
                        // to NotLoaded.
                        _linkedLoadCts?.Cancel();
                        Guard.IsNotNull(loadTask);
                        break;
                    case SceneState.Loaded:
                    case SceneState.Error:
                        _state = SceneState.Unloading;
                        _unloadTcs = new TaskCompletionSource<object>(TaskCreationOptions.RunContinuationsAsynchronously);
                        newUnloadTcs = _unloadTcs;
                        break;
                    default:
                        Guard.ThrowUnexpected();
                        break;
                }
            }

            // can't unload until the scene is loaded
            if (loadTask is not null) {
                try {
                    // The load's outcome is irrelevant here because the retry handles Loaded and
                    // Error alike.
                    await loadTask;
                } catch(Exception) {
                    // do nothing;
                }
                await Unload();
            } else if (existingUnloadTask is not null) {
                await existingUnloadTask;
            } else {
                Guard.IsNotNull(newUnloadTcs);
                // The hook runs outside the lock; the state stays Unloading until it completes.
                await OnUnload();
                using (var l = TimedLocker.Lock(SyncLock)) {
                    Guard.AreEqual(_state, SceneState.Unloading);
                    _state = SceneState.NotLoaded;
                    _unloadTcs!.TrySetResult(null!);
                    _unloadTcs = null!;
                    newUnloadTcs = null;
                }
                OnTimelineChanged(); 
            }
        } catch (Exception ex)
        {
            // Cancellation is not logged. For the owner, any failure sets Error, so a later Load
            // unloads again before loading.
            if (ex is not OperationCanceledException) {
                Log.Warning(ex.ToString(), LogAspect.Scene);
            }
            using (var l = TimedLocker.Lock(SyncLock)) {
                // if the unload fails, ensure we release anyone who is awaiting unload.
                if (newUnloadTcs is not null && newUnloadTcs == _unloadTcs) {
                    _state = SceneState.Error;
                    _unloadTcs.TrySetException(ex);
                    _unloadTcs = null!;
                }
            }
        }
    }

    protected override void BindTimeline(ITimeline timeline) {
        base.BindTimeline(timeline);
        OnTimelineChanged();
    }

    protected override void UnbindTimeline(ITimeline timeline) {
        base.UnbindTimeline(timeline);
        // The timeline is paused without awaiting; the returned task goes to HandleFaulted
        // instead.
        timeline.Pause().HandleFaulted();
    }

    protected virtual Task OnLoad(ICaseContext caseContext, CancellationToken token = default) {
        // Falls back to the canvas timeline only when none is bound; the assignment goes through
        // the Timeline property.
        Timeline ??= Canvas.Timeline;
        return Task.CompletedTask;
    }

    protected virtual Task OnUnload() => Task.CompletedTask;

    /// <summary>
    /// Empty hook, called after a load completes, after an unload completes, and after a timeline
    /// is bound.
    /// </summary>
    protected virtual void OnTimelineChanged() {

    }
}
