namespace OblaRo;

/// <summary>
/// Base of observable objects that clone themselves: a clone is an empty instance from
/// <see cref="CloneEmpty"/> with this object's values copied in by <see cref="CopyTo"/>.
/// </summary>
/// <typeparam name="TSelf">The derived type.</typeparam>
public abstract class ConstructibleBase<TSelf> : ObservableObject, ICanCopyTo<TSelf>, ICanClone<TSelf>
    where TSelf : ConstructibleBase<TSelf>
{
    /// <summary>
    /// A new instance of the same type with no values copied.
    /// </summary>
    public abstract TSelf CloneEmpty();

    /// <summary>
    /// Copies this object's values to <paramref name="destination"/>; each level copies its own
    /// values. The base has none.
    /// </summary>
    public virtual void CopyTo(TSelf destination, bool deepCopy = false)
    {
    }

    public virtual TSelf Clone(bool deepCopy = false)
    {
        var clone = CloneEmpty();
        CopyTo(clone, deepCopy);
        return clone;
    }

    object ICanClone.Clone(bool deepCopy) => Clone(deepCopy);
}
