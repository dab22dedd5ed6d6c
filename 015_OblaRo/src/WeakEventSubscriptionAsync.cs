/*
 * Weak subscriptions for async events, with and without typed event arguments. Each one subscribes
 * its own OnEvent, and on each raise it rebuilds the handler from the stored Method and the
 * target, if the target is still alive.
 */
namespace OblaRo;

/// <summary>
/// A weak subscription to an event raised through <see cref="AsyncEventHandler"/>; a handler
/// whose target is gone completes at once.
/// </summary>
public class WeakEventSubscriptionAsync<TSource> : WeakEventSubscriptionBase<TSource>
    where TSource : class
{
    public WeakEventSubscriptionAsync(TSource source, string eventName, AsyncEventHandler eventHandler)
        : base(source, eventName, eventHandler)
    {
        // The wrapper is subscribed, not the caller's handler.
        Subscribe(new AsyncEventHandler(OnEvent));
    }

    /// <summary>
    /// A delegate of Method bound to the live target is built on every raise, and its task is
    /// returned for the source to await.
    /// </summary>
    private Task OnEvent(object? sender, EventArgs e)
        => TryGetTarget(out var target)
            ? ((AsyncEventHandler)Delegate.CreateDelegate(typeof(AsyncEventHandler), target, Method))(sender, e)
            : Task.CompletedTask;
}

/// <summary>
/// The same subscription for AsyncEventHandler with typed event arguments.
/// </summary>
public class WeakEventSubscriptionAsync<TSource, TEventArgs> : WeakEventSubscriptionBase<TSource>
    where TSource : class
    where TEventArgs : EventArgs
{
    public WeakEventSubscriptionAsync(TSource source, string eventName, AsyncEventHandler<TEventArgs> eventHandler)
        : base(source, eventName, eventHandler)
    {
        Subscribe(new AsyncEventHandler<TEventArgs>(OnEvent));
    }

    private Task OnEvent(object? sender, TEventArgs e)
        => TryGetTarget(out var target)
            ? ((AsyncEventHandler<TEventArgs>)Delegate.CreateDelegate(typeof(AsyncEventHandler<TEventArgs>), target, Method))(sender, e)
            : Task.CompletedTask;
}
