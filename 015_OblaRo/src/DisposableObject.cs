/*
 * Adds one-time disposal to an observable object, guarded by SyncLock, and an async-disposable
 * counterpart with no guard against repeated calls.
 */
namespace OblaRo;

public abstract class DisposableObject : ObservableObject, IDisposable
{
    // -
    // Methods
    // -

    public void Dispose()
    {
        using (SyncLock.Lock())
        {
            if (IsDisposed || IsDisposing)
                return;

            IsDisposing = true;
        }

        // This runs after the lock is released, so a concurrent caller sees IsDisposing and
        // returns without waiting for cleanup to finish.
        Dispose(true);

        // If Dispose(true) throws, these flags are never set, so later Dispose calls return early
        // and ThrowIfDisposed does not throw.
        IsDisposed = true;
        IsDisposing = false;
        GC.SuppressFinalize(this);
    }

    protected void ThrowIfDisposed()
    {
        if (IsDisposed)
            Guard.Throw(new InvalidOperationException($"Instance has already been disposed. ({this})"));
    }

    protected virtual void Dispose(bool disposing) {}

    // -
    // Properties
    // -

    private bool IsDisposing { get; set; } = false;
    protected bool IsDisposed { get; private set; } = false;
}

public abstract class AsyncDisposableObject : ObservableObject, IAsyncDisposable
{
    // -
    // Methods
    // -

    public async ValueTask DisposeAsync()
    {
        // Every call runs DisposeAsyncCore again, because no flag records that disposal happened.
        await DisposeAsyncCore();
        GC.SuppressFinalize(this);
    }

    protected virtual ValueTask DisposeAsyncCore()
    {
        return ValueTask.CompletedTask;
    }
}
