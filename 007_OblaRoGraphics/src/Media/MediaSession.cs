namespace OblaRo.Graphics.Media;

/// <summary>
/// Base of the media sessions: runs the session's initializers once, in order, off the caller's
/// thread, tracks its state and revisions, and tears it down on disposal.
/// </summary>
public abstract class MediaSession<TDescriptor> : IMediaSession
    where TDescriptor : MediaDescriptor
{
    private readonly TaskCompletionSource _initialized = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly CancellationTokenSource _cancellation = new();
    private int _started;
    private int _disposed;
    private long _layoutRevision;
    private long _renderRevision;
    private volatile SessionState _state = SessionState.Created;

    protected MediaSession(TDescriptor descriptor)
    {
        Descriptor = descriptor;
        // Observed here so a fault nobody awaits is not reported as unobserved.
        _initialized.Task.ContinueWith(static t => _ = t.Exception, TaskContinuationOptions.OnlyOnFaulted);
    }

    public TDescriptor Descriptor { get; }

    MediaDescriptor IMediaSession.Descriptor => Descriptor;

    public SessionState State => _state;

    public Task InitializeTask => _initialized.Task;

    public Exception? Exception { get; private set; }

    public bool FaultedOnMissingFile =>
        _state == SessionState.Faulted && MediaFault.FromSessionFault(Descriptor, Exception).Kind == MediaFaultKind.Missing;

    public long LayoutRevision => Interlocked.Read(ref _layoutRevision);

    public long RenderRevision => Interlocked.Read(ref _renderRevision);

    /// <summary>Whether the last revision was marked final.</summary>
    public bool IsFinal { get; private set; }

    protected abstract IEnumerable<MediaSessionInitializer> GetInitializers();

    /// <summary>Releases what initialization acquired.</summary>
    protected abstract Task Destroy();

    public void EnsureInitialized(IMediaSessionContext context)
    {
        if (Interlocked.Exchange(ref _started, 1) != 0)
            return;

        _state = SessionState.Initializing;
        var ct = _cancellation.Token;
        var status = context.CreateLoadStatus($"Loading {System.IO.Path.GetFileName(Descriptor.Path)}", Descriptor.Path, _initialized.Task);
        _ = Task.Run(async () =>
        {
            try
            {
                foreach (var initializer in GetInitializers())
                {
                    ct.ThrowIfCancellationRequested();
                    await initializer(context, status, ct).ConfigureAwait(false);
                }

                _state = SessionState.Ready;
                IncrementRevision(isFinal: true, rendered: false);
                _initialized.TrySetResult();
            }
            catch (Exception ex)
            {
                Exception = ex;
                _state = Volatile.Read(ref _disposed) != 0 ? SessionState.Disposed : SessionState.Faulted;
                _initialized.TrySetException(ex);
            }
        });
    }

    /// <summary>
    /// Marks new content: a rendered frame raises the render revision only, anything else both
    /// revisions.
    /// </summary>
    protected void IncrementRevision(bool isFinal, bool rendered)
    {
        if (!rendered)
            Interlocked.Increment(ref _layoutRevision);
        Interlocked.Increment(ref _renderRevision);
        IsFinal = isFinal;
    }

    public async ValueTask DisposeAsync()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
            return;

        _cancellation.Cancel();
        // A session never started is marked started here, so initialization cannot begin after
        // disposal, and its task ends as cancelled.
        if (Interlocked.Exchange(ref _started, 1) == 0)
        {
            _initialized.TrySetCanceled();
        }
        else
        {
            try
            {
                await _initialized.Task.ConfigureAwait(false);
            }
            catch
            {
                // A failed or cancelled initialization still has its partial state destroyed.
            }
        }

        _state = SessionState.Disposed;
        try
        {
            await Destroy().ConfigureAwait(false);
        }
        finally
        {
            _cancellation.Dispose();
        }
    }

    public override string ToString() => $"{GetType().Name} {Descriptor}";
}
