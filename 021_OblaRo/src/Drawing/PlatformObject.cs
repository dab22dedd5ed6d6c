using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;

namespace OblaRo.Drawing;

/// <summary>
/// Base of drawing objects that a platform (a UI or rendering stack) shows through an object of
/// its own, the platform instance. The instance is made on demand by the platform's factory, kept
/// until this object changes, and handed back to the factory as the previous instance when it is
/// rebuilt.
/// </summary>
/// <typeparam name="TSelf">The derived type.</typeparam>
public abstract class PlatformObject<TSelf> : ObservableObject, ICanClone<TSelf>
    where TSelf : PlatformObject<TSelf>
{
    private readonly object _platformLock = new();
    private object? _platformInstance;
    private object? _previousPlatformInstance;

    /// <summary>
    /// Occurs when the object has changed in a way that changes how it is drawn.
    /// </summary>
    public event EventHandler? Changed;

    /// <summary>
    /// The current platform instance, or null when none is made or it was invalidated.
    /// </summary>
    public object? PlatformInstance
    {
        get
        {
            lock (_platformLock)
                return _platformInstance;
        }
    }

    /// <summary>
    /// A new instance of the same type with no values copied.
    /// </summary>
    public virtual TSelf CloneEmpty() => (TSelf)Activator.CreateInstance(GetType(), nonPublic: true)!;

    public virtual TSelf Clone(bool deepCopy = false)
    {
        var clone = CloneEmpty();
        CopyTo(clone, false, deepCopy);
        return clone;
    }

    object ICanClone.Clone(bool deepCopy) => Clone(deepCopy);

    /// <summary>
    /// Copies this object to <paramref name="destination"/>. The base copies only the platform
    /// instance, and only when <paramref name="copyPlatformInstanceReference"/> is set, so both
    /// objects share it.
    /// </summary>
    public virtual void CopyTo(TSelf destination, bool copyPlatformInstanceReference, bool deepCopy = false)
    {
        Guard.IsNotNull(destination);

        if (!copyPlatformInstanceReference || ReferenceEquals(destination, this))
            return;

        var instance = PlatformInstance;
        lock (destination._platformLock)
            destination._platformInstance = instance;
    }

    /// <summary>
    /// Gets the platform instance if it is of type <typeparamref name="T"/>. When there is none and
    /// a <paramref name="factory"/> is given, the factory makes it from this object and the
    /// previous instance, and the result is kept until the next change.
    /// </summary>
    public bool TryGetPlatformInstance<T>([NotNullWhen(true)] out T? instance, Func<TSelf, object?, T?>? factory = null)
        where T : class
    {
        lock (_platformLock)
        {
            if (_platformInstance is T current)
            {
                instance = current;
                return true;
            }

            if (factory is null)
            {
                instance = null;
                return false;
            }

            instance = factory((TSelf)this, _previousPlatformInstance ?? _platformInstance);
            _platformInstance = instance;
            _previousPlatformInstance = null;
            return instance is not null;
        }
    }

    /// <summary>
    /// Drops the platform instance so the next request rebuilds it. Unless
    /// <paramref name="delay"/> is set, the dropped instance is handed to the factory as the
    /// previous one; set, it is discarded for good.
    /// </summary>
    public void InvalidatePlatformInstance(bool delay = false)
    {
        lock (_platformLock)
        {
            _previousPlatformInstance = delay ? null : _platformInstance ?? _previousPlatformInstance;
            _platformInstance = null;
        }
    }

    /// <summary>
    /// Drops the platform instance and raises <see cref="Changed"/>.
    /// </summary>
    protected virtual void OnChanged(bool raiseEventSynchronously = false)
    {
        InvalidatePlatformInstance();
        Notifier.RaiseEvent(Changed, raiseEventSynchronously);
    }

    protected void NotifyPropertyChanged([CallerMemberName] string? propertyName = null) =>
        OnPropertyChanged(propertyName);
}
