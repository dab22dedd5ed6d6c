namespace OblaRo.Collections.Specialized;

/// <summary>
/// Carries the changes made to a collection in one step.
/// </summary>
public class CollectionChangeEventArgs : EventArgs
{
    public CollectionChangeEventArgs(ICollectionChanges changes)
    {
        Changes = changes;
    }

    public ICollectionChanges Changes { get; }

    public IReadOnlyArray Added => Changes.Added;

    public IReadOnlyArray Removed => Changes.Removed;

    public static CollectionChangeEventArgs<T> Create<T>(ICollectionChanges<T> changes) => new(changes);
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
