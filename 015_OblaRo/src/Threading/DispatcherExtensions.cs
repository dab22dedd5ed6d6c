namespace OblaRo.Threading;

/// <summary>
/// Runs work on a dispatcher only when the caller is not already synchronized with it; a null
/// dispatcher runs the work inline.
/// </summary>
public static class DispatcherExtensions
{
    public static void InvokeChecked(this IDispatcher? d, Action action, CancellationToken token = default)
    {
        if (d?.IsSynchronized ?? true)
            action();
        else
            d.Invoke(action, token);
    }

    /// <summary>
    /// Throws unless the caller is synchronized with the dispatcher; a null dispatcher passes.
    /// </summary>
    public static void ThrowIfNotSynchronized(this IDispatcher? d)
    {
        if (!(d?.IsSynchronized ?? true))
            throw new InvalidOperationException("This must be called on the dispatcher's thread.");
    }

    public static T InvokeChecked<T>(this IDispatcher? d, Func<T> func)
        => d?.IsSynchronized ?? true ? func() : d.Invoke(func);

    /// <summary>
    /// Inline, the action runs before this returns and its exception reaches the caller.
    /// </summary>
    public static Task InvokeAsyncChecked(this IDispatcher? d, Action action, CancellationToken token = default)
    {
        if (!(d?.IsSynchronized ?? true))
            return d.InvokeAsync(action, token);

        action();
        return Task.CompletedTask;
    }

    public static Task<T> InvokeAsyncChecked<T>(this IDispatcher? d, Func<T> func, CancellationToken token = default)
        => d?.IsSynchronized ?? true ? Task.FromResult(func()) : d.InvokeAsync(func, token);

    public static Task InvokeAsyncChecked(this IDispatcher? d, Func<Task> asyncAction, CancellationToken token = default)
        => d?.IsSynchronized ?? true ? asyncAction() : d.InvokeAsync(asyncAction, token);

    public static Task<T> InvokeAsyncChecked<T>(this IDispatcher? d, Func<Task<T>> asyncFunc, CancellationToken token = default)
        => d?.IsSynchronized ?? true ? asyncFunc() : d.InvokeAsync(asyncFunc, token);
}
