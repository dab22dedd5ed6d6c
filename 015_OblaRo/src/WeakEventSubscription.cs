using System.Reflection;

namespace OblaRo;

/// <summary>
/// Subscribes a handler to a named event of a source while holding both the source and the
/// handler's target weakly, so neither is kept alive by the subscription. Once the target is
/// collected, the next event unsubscribes. Disposing unsubscribes at once.
/// </summary>
/// <remarks>
/// The source's event holds this object, so it lives as long as the source; a handler whose
/// target is a closure only lives as long as something else holds that closure.
/// </remarks>
public abstract class WeakEventSubscriptionBase<TSource> : IDisposable
    where TSource : class
{
    private readonly WeakReference<TSource> _source;
    private readonly WeakReference? _target;
    private readonly EventInfo _event;
    private Delegate? _subscribed;

    protected WeakEventSubscriptionBase(TSource source, string eventName, Delegate handler)
    {
        _source = new WeakReference<TSource>(source);
        _event = source.GetType().GetEvent(eventName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
            ?? typeof(TSource).GetEvent(eventName)
            ?? throw new ArgumentException($"{source.GetType().Name} has no event {eventName}.", nameof(eventName));
        Method = handler.Method;
        _target = handler.Target is null ? null : new WeakReference(handler.Target);
    }

    protected MethodInfo Method { get; }

    /// <summary>
    /// Adds the delegate that forwards to the handler; derived constructors call this once.
    /// </summary>
    protected void Subscribe(Delegate forwarder)
    {
        if (!_source.TryGetTarget(out var source))
            return;

        _event.AddEventHandler(source, forwarder);
        _subscribed = forwarder;
    }

    /// <summary>
    /// The handler's target, or null for a static handler. False when the target is gone, in
    /// which case the subscription has ended.
    /// </summary>
    protected bool TryGetTarget(out object? target)
    {
        target = _target?.Target;
        if (_target is null || target is not null)
            return true;

        Dispose();
        return false;
    }

    public void Dispose()
    {
        var subscribed = Interlocked.Exchange(ref _subscribed, null);
        if (subscribed is not null && _source.TryGetTarget(out var source))
            _event.RemoveEventHandler(source, subscribed);
    }
}

public class WeakEventSubscription<TSource> : WeakEventSubscriptionBase<TSource>
    where TSource : class
{
    public WeakEventSubscription(TSource source, string eventName, EventHandler eventHandler)
        : base(source, eventName, eventHandler)
    {
        Subscribe(new EventHandler(OnEvent));
    }

    private void OnEvent(object? sender, EventArgs e)
    {
        if (TryGetTarget(out var target))
            ((EventHandler)Delegate.CreateDelegate(typeof(EventHandler), target, Method))(sender, e);
    }
}

public class WeakEventSubscription<TSource, TEventArgs> : WeakEventSubscriptionBase<TSource>
    where TSource : class
{
    public WeakEventSubscription(TSource source, string eventName, EventHandler<TEventArgs> eventHandler)
        : base(source, eventName, eventHandler)
    {
        Subscribe(new EventHandler<TEventArgs>(OnEvent));
    }

    private void OnEvent(object? sender, TEventArgs e)
    {
        if (TryGetTarget(out var target))
            ((EventHandler<TEventArgs>)Delegate.CreateDelegate(typeof(EventHandler<TEventArgs>), target, Method))(sender, e);
    }
}
