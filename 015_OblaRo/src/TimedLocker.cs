namespace OblaRo;

/// <summary>
/// Holds a monitor lock on an object until disposed. With <c>timeout</c> set, gives up after a
/// wait and throws <see cref="LockTimeoutException"/> instead of waiting forever, so a deadlock
/// shows up as an error.
/// </summary>
public sealed class TimedLocker : IDisposable
{
    /// <summary>
    /// The wait before a lock taken with <c>timeout</c> gives up, unless a wait is given.
    /// </summary>
    public const int DefaultTimeoutMilliseconds = 10000;

    private object? _target;

    private TimedLocker(object target)
    {
        _target = target;
    }

    /// <summary>
    /// Waits for the lock as long as it takes; <paramref name="m"/> names the caller.
    /// </summary>
    public static TimedLocker Lock(object o, string? m) => Lock(o, false, m);

    public static TimedLocker Lock(object o, bool timeout = false, string? m = null)
        => Lock(o, DefaultTimeoutMilliseconds, timeout, m);

    public static TimedLocker Lock(object o, int milliseconds, bool timeout, string? m = null)
    {
        if (!timeout)
            Monitor.Enter(o);
        else if (!Monitor.TryEnter(o, milliseconds))
            throw new LockTimeoutException($"Lock on {o.GetType().Name} not taken within {milliseconds} ms{(m is null ? "" : " by " + m)}.");

        return new TimedLocker(o);
    }

    /// <summary>
    /// Releases the lock; later calls do nothing. Must run on the thread that took it.
    /// </summary>
    public void Dispose()
    {
        if (Interlocked.Exchange(ref _target, null) is { } target)
            Monitor.Exit(target);
    }
}
