namespace OblaRo;

/// <summary>
/// Base classe for implementing <see cref="IDisposable"/>.
/// </summary>
public class Disposable : IDisposable
{
    // -
    // Fields
    // -

    private bool _isDisposing = false;
    /// <summary>
    /// Set only after Dispose(true) returns, so ThrowIfDisposed does not fire while cleanup is
    /// still running.
    /// </summary>
    private bool _isDisposed = false;
    protected readonly object _lock = new ();

    // -
    // Destructors
    // -

    ~Disposable() 
        => Dispose(false);

    // -
    // Methods
    // -

    public override string ToString() 
        => this.ToDiagnostic(); 

    public void Dispose()
    {
        // The check and the flag are set under the lock, so when two callers race only one of them
        // runs Dispose(true).
        using (_lock.Lock())
        {
            if (_isDisposed || _isDisposing)
                return;

            _isDisposing = true;
        }

        // Runs outside the lock. If it throws, _isDisposing stays true, so later calls return
        // without retrying.
        Dispose(true);

        _isDisposed = true;
        _isDisposing = false;
        // Set after cleanup so the finalizer does not run Dispose(false) again on an object
        // already cleaned up.
        GC.SuppressFinalize(this);
    }

    protected void ThrowIfDisposed()
    {
        ObjectDisposedException.ThrowIf(_isDisposed, this);
    }

    /// <summary>
    /// disposing is true from Dispose() and false from the finalizer.
    /// </summary>
    protected virtual void Dispose(bool disposing) {}

    // -
    // Properties
    // -

    protected bool IsDisposed 
        => _isDisposed;
}

/// <summary>
/// Provides an implementation of the <see cref="IDisposable"/> interface that performs no action 
/// when disposed. This class is useful as a placeholder or sentinel in scenarios where a valid 
/// disposable object is required, but no actual resources need to be released.
/// </summary>
public static class EmptyDisposable
{
    // -
    // Properties
    // -

    public static IDisposable Instance { get; } = new Disposable();
}

/// <summary>
/// A <see cref="Disposable"/> that exposes whether it has been disposed.
/// </summary>
public class Disposer : Disposable
{
    // -
    // Properties
    // -

    public new bool IsDisposed
        => base.IsDisposed;
}

/// <summary>
/// Base classe for implementing <see cref="IAsyncDisposable"/>.
/// </summary>
public abstract class AsyncDisposable : IAsyncDisposable
{
    // -
    // Fields
    // -

    private bool _isDisposing = false;
    /// <summary>
    /// Same once-only pattern as Disposable, with the cleanup awaited instead.
    /// </summary>
    private bool _isDisposed = false;
    protected readonly object _lock = new ();

    // -
    // Methods
    // -

    public async ValueTask DisposeAsync()
    {
        using (_lock.Lock())
        {
            if (_isDisposed || _isDisposing)
                return;

            _isDisposing = true;
        }

        // Awaited outside the lock. Concurrent callers that find _isDisposing set return at once,
        // without waiting for this cleanup to finish.
        await DisposeAsyncCore();

        _isDisposed = true;
        _isDisposing = false;
        GC.SuppressFinalize(this);
    }

    protected virtual Task DisposeAsyncCore()
    {
        return Task.CompletedTask;
    }

    protected void ThrowIfDisposed()
    {
        ObjectDisposedException.ThrowIf(_isDisposed, this);
    }
}
