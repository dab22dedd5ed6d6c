namespace OblaRo.Collections.Specialized;

/// <summary>
/// Carries the changes made to a collection in one step.
/// </summary>
public class CollectionChangeEventArgs : EventArgs, ICanCoalesceValue<CollectionChangeEventArgs>
{
    public CollectionChangeEventArgs(ICollectionChanges changes)
    {
        Changes = changes;
    }

    public ICollectionChanges Changes { get; }

    public IReadOnlyArray Added => Changes.Added;

    public IReadOnlyArray Removed => Changes.Removed;

    public static CollectionChangeEventArgs<T> Create<T>(ICollectionChanges<T> changes) => new(changes);

    /// <summary>
    /// Always succeeds: the merged args hold this instance's changes, then the incoming ones, with
    /// an add that a later remove undoes dropped.
    /// </summary>
    public bool TryCoalesce(CollectionChangeEventArgs value, out CollectionChangeEventArgs coalesced)
    {
        coalesced = new CollectionChangeEventArgs(new CollectionChanges(Changes.Changes.Concat(value.Changes.Changes).ToList()));
        return true;
    }
}

/// <summary>
/// Carries the changes made to a collection in one step, with strongly typed items.
/// </summary>
/// <typeparam name="T">Item type.</typeparam>
public class CollectionChangeEventArgs<T> : CollectionChangeEventArgs
{
    public CollectionChangeEventArgs(ICollectionChanges<T> changes) : base(changes)
    {
    }

    public new ICollectionChanges<T> Changes => (ICollectionChanges<T>)base.Changes;

    public new IReadOnlyArray<T> Added => Changes.Added;

    public new IReadOnlyArray<T> Removed => Changes.Removed;
}
