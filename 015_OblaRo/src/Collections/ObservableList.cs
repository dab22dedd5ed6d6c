/*
 * Adds change notification on top of IndexedList. After the base handles a batch of changes, the
 * OnCollectionChanged override raises a Reset CollectionChanged event and property-change notices
 * for Count, the indexer and IsEmpty. It then raises the typed ItemsAdded, ItemsRemoved,
 * ItemsChanging and ItemsChanged events. Each typed event has an untyped twin, exposed through the
 * explicit INotifyItems members and raised with non-generic args. Every event goes through
 * Notifier.RaiseEvent, and a batch with no changes raises nothing.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;

using OblaRo.Logging;

namespace OblaRo.Collections;

public class ObservableList<T> : IndexedList<T>, IObservableList<T>, IObservableList, INotifyItems<T>
{
    /// <summary>
    /// Private backing events for the explicit INotifyItems members below, so subscribers using the
    /// non-generic interface receive args that do not carry T.
    /// </summary>
    private event EventHandler<ItemsEventArgs> ReadOnlyItemsAdded;
    private event EventHandler<ItemsEventArgs> ReadOnlyItemsRemoved;
    private event EventHandler<CollectionChangeEventArgs> ReadOnlyItemsChanging;
    private event EventHandler<CollectionChangeEventArgs> ReadOnlyItemsChanged;

    public event NotifyCollectionChangedEventHandler CollectionChanged;
    public event EventHandler<ItemsEventArgs<T>> ItemsAdded;
    public event EventHandler<ItemsEventArgs<T>> ItemsRemoved;
    public event EventHandler<CollectionChangeEventArgs<T>> ItemsChanging;
    public event EventHandler<CollectionChangeEventArgs<T>> ItemsChanged;

    event EventHandler<ItemsEventArgs> INotifyItems.ItemsAdded
    {
        add => ReadOnlyItemsAdded += value;
        remove => ReadOnlyItemsAdded -= value;
    }

    event EventHandler<ItemsEventArgs> INotifyItems.ItemsRemoved
    {
        add => ReadOnlyItemsRemoved += value;
        remove => ReadOnlyItemsRemoved -= value;
    }

    event EventHandler<CollectionChangeEventArgs> INotifyItems.ItemsChanging
    {
        add => ReadOnlyItemsChanging += value;
        remove => ReadOnlyItemsChanging -= value;
    }

    event EventHandler<CollectionChangeEventArgs> INotifyItems.ItemsChanged
    {
        add => ReadOnlyItemsChanged += value;
        remove => ReadOnlyItemsChanged -= value;
    }

    public ObservableList()
    {
    }

    public ObservableList(Func<IndexedList<T>, ListIndex<T>> indexFactory)
        : base(indexFactory)
    {
    }

    public ObservableList(IEqualityComparer<T> itemEqualityComparer)
        : base(itemEqualityComparer)
    {
    }

    public ObservableList(IEqualityComparer<T> itemEqualityComparer, Func<IndexedList<T>, ListIndex<T>> indexFactory)
        : base(itemEqualityComparer, indexFactory)
    {
    }

    /// <summary>
    /// Raises the typed event first, then its untyped twin, each with its own args built from the
    /// same removed items. Both are requested with synchronous: false.
    /// </summary>
    protected virtual void RaiseItemsRemoved(IReadOnlyArray<T> removed)
    {
        if (removed.Count == 0)
            return;

        Notifier.RaiseEvent(
            ItemsRemoved,
            ItemsEventArgs.Create(removed),
            synchronous: false);

        Notifier.RaiseEvent(
            ReadOnlyItemsRemoved,
            new ItemsEventArgs(removed),
            synchronous: false);
    }

    /// <summary>
    /// Mirrors RaiseItemsRemoved for added items. An empty array returns before either event is
    /// raised.
    /// </summary>
    protected virtual void RaiseItemsAdded(IReadOnlyArray<T> added)
    {
        if (added.Count == 0)
            return;

        Notifier.RaiseEvent(
            ItemsAdded,
            ItemsEventArgs.Create(added),
            synchronous: false);

        Notifier.RaiseEvent(
            ReadOnlyItemsAdded,
            new ItemsEventArgs(added),
            synchronous: false);
    }

    /// <summary>
    /// Raises four events in this order: typed Changing, typed Changed, untyped Changing, untyped
    /// Changed. Only the typed ItemsChanging is requested with synchronous: true; each event gets a
    /// separate args instance built over the same changes.
    /// </summary>
    protected virtual void RaiseItemsChanged(ICollectionChanges<T> changes)
    {
        if (changes.Count == 0)
            return;

        Notifier.RaiseEvent(
            ItemsChanging,
            new CollectionChangeEventArgs<T>(changes),
            synchronous: true);

        Notifier.RaiseEvent(
            ItemsChanged,
            new CollectionChangeEventArgs<T>(changes),
            synchronous: false);

        Notifier.RaiseEvent(
            ReadOnlyItemsChanging,
            new CollectionChangeEventArgs(changes),
            synchronous: false);

        Notifier.RaiseEvent(
            ReadOnlyItemsChanged,
            new CollectionChangeEventArgs(changes),
            synchronous: false);
    }

    /// <summary>
    /// base.OnCollectionChanged runs before the empty check, so the base sees every batch while
    /// observers here hear only about non-empty ones. Added items are announced before removed
    /// ones, and both come before the combined change events.
    /// </summary>
    protected override void OnCollectionChanged(ICollectionChanges<T> changes)
    {
        base.OnCollectionChanged(changes);

        if (changes.Count == 0)
            return;

        OnCollectionChanged(GetEventArgs(changes));

        RaiseItemsAdded(changes.Added);
        RaiseItemsRemoved(changes.Removed);
        RaiseItemsChanged(changes);
    }

    /// <summary>
    /// Every non-empty batch maps to a Reset action, so CollectionChanged listeners get no item
    /// lists or indices and must re-read the list.
    /// </summary>
    private static NotifyCollectionChangedEventArgs GetEventArgs(ICollectionChanges<T> changes)
    {
        if (changes.Count == 0)
            Guard.ThrowUnexpected();

        return new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset);
    }

    protected void OnCollectionChanged(
        NotifyCollectionChangedEventArgs e)
    {
        Notifier.RaiseEvent(CollectionChanged, e, synchronous: false);

        //
        // If we changed, inform our observers that our properties may be changed
        //
        OnPropertyChanged(nameof(Count));
        // "Item[]" is the property name data binding uses for an indexer, so bound views refresh
        // the item values.
        OnPropertyChanged("Item[]");
        OnPropertyChanged(nameof(IsEmpty));
    }
}
