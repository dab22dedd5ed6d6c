/*
 * Keeps a list of items, each holding a reference taken on the list's behalf. An item joins _items
 * only after its AddReference completes, and it leaves _items before its RemoveReference is
 * awaited. One lock on _items guards both _items and _pending, and every await happens outside it.
 * _pending makes concurrent adds of the same item share one in-flight AddReference.
 * ReferenceHoldingList instead takes and releases references from an observable list's change
 * notifications.
 */
namespace OblaRo.Collections;

public class AsyncReferenceHoldingList<T> where T : IReferenceCounterAsync
{
    private readonly List<T> _items = [];

    // Adds in progress and the task each one completes, guarded by the lock on _items.
    private readonly Dictionary<T, Task> _pending = [];

    /// <summary>
    /// Returns true only when this call took the reference and stored the item. It returns false
    /// when the item was already listed, including when a concurrent add of it finished first. If
    /// AddReference throws, the exception propagates and the item stays out of the list.
    /// </summary>
    public async Task<bool> Add(T item)
    {
        Task? adding;
        TaskCompletionSource? mine = null;

        using (TimedLocker.Lock(_items, false))
        {
            // If it exists
            if (_items.Contains(item))
            {
                return false;
            }

            if (!_pending.TryGetValue(item, out adding))
            {
                // Waiters resume asynchronously rather than inline inside TrySetResult.
                mine = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
                _pending.Add(item, mine.Task);
            }
        }

        // Another caller is adding it: wait until it is loaded, then look again in case that add
        // failed.
        if (mine is null)
        {
            await adding!;
            // The retry finds the item listed and returns false, or, if the other add failed,
            // claims the item itself.
            return await Add(item);
        }

        // Add it
        var added = false;
        try
        {
            await item.AddReference();
            added = true;
        }
        finally
        {
            // Runs on failure too, so the pending entry is always removed and later adds are not
            // left waiting.
            using (TimedLocker.Lock(_items, false))
            {
                _pending.Remove(item);
                if (added)
                {
                    _items.Add(item);
                }
            }

            // Waiters are released after the lock is left, so their retry already sees the updated
            // _items.
            mine.TrySetResult();
        }

        return true;
    }

    /// <summary>
    /// Claims every item neither listed nor pending under one shared task and takes their
    /// references in parallel. It then awaits adds of the remaining items that other callers
    /// started. If any AddReference throws, no claimed item enters the list, and the exception
    /// propagates without waiting for the others.
    /// </summary>
    public async Task AddRange(IReadOnlyArray<T> items)
    {
        var mine = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        var others = new List<Task>();

        using (TimedLocker.Lock(_items, false))
        {
            // Only ones new to the list; those another caller is adding are waited for
            items = items.Except(_items).ToReadOnly();
            // Other callers' tasks are collected before their items are filtered out of the set
            // this call claims.
            others.AddRange(items.Where(_pending.ContainsKey).Select(i => _pending[i]));
            items = items.Where(i => !_pending.ContainsKey(i)).ToReadOnly();
            foreach (var i in items)
            {
                _pending.Add(i, mine.Task);
            }
        }

        var added = false;
        try
        {
            await Task.WhenAll(items.Select(i => i.AddReference()));
            added = true;
        }
        finally
        {
            using (TimedLocker.Lock(_items, false))
            {
                foreach (var i in items)
                {
                    _pending.Remove(i);
                }

                if (added)
                {
                    _items.AddRange(items);
                }
            }

            mine.TrySetResult();
        }

        await Task.WhenAll(others);
    }

    /// <summary>
    /// A pending item is not in _items yet, so removing it does nothing here.
    /// </summary>
    public async Task Remove(T item)
    {
        using (TimedLocker.Lock(_items, false))
        {
            var index = _items.IndexOf(item);

            if (index < 0)
            {
                return;
            }

            _items.RemoveAt(index);
        }

        await item.RemoveReference();
    }

    public async Task RemoveRange(IReadOnlyArray<T> items)
    {
        var list = new List<T>();

        using (TimedLocker.Lock(_items, false))
        {
            foreach (var item in items)
            {
                var index = _items.IndexOf(item);

                if (index < 0)
                {
                    continue;
                }

                list.Add(item);

                _items.RemoveAt(index);
            }
        }

        foreach (var removed in list)
        {
            await removed.RemoveReference();
        }
    }

    public async Task Clear()
    {
        T[] items;

        using (TimedLocker.Lock(_items, false))
        {
            // The snapshot lets references be released after the lock is released.
            items = [.. _items];
            _items.Clear();
        }

        foreach (var item in items)
        {
            await item.RemoveReference();
        }
    }
}

public class ReferenceHoldingList : ReferenceHoldingList<IReferenceCounter>
{
    public ReferenceHoldingList() : base()
    {
    }

    public ReferenceHoldingList(IEqualityComparer<IReferenceCounter> itemEqualityComparer) : base(itemEqualityComparer)
    {
    }
}

public class ReferenceHoldingList<TReferenceCounter> : ObservableList<TReferenceCounter>, IDisposable
    where TReferenceCounter : IReferenceCounter
{
    public ReferenceHoldingList() : base()
    {
    }

    public ReferenceHoldingList(IEqualityComparer<TReferenceCounter> itemEqualityComparer) : base(itemEqualityComparer)
    {
    }

    public void Dispose()
    {
        Clear();
    }

    /// <summary>
    /// Adds take their references before removals release theirs, so an item reported both added
    /// and removed gains a reference before losing one; the base notification follows.
    /// </summary>
    protected override void OnCollectionChanged(ICollectionChanges<TReferenceCounter> changes)
    {
        var added = changes.Added;
        var removed = changes.Removed;

        if (added.Count > 0)
        {
            foreach (var item in added)
            {
                item.AddReference();
            }
        }

        if (removed.Count > 0)
        {
            ReleaseReferences(removed);
        }

        base.OnCollectionChanged(changes);
    }

    private void ReleaseReferences(IReadOnlyArray<TReferenceCounter> items)
    {
        foreach (var item in items)
        {
            item.RemoveReference();
        }
    }
}
