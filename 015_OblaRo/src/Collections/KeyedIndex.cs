/*
 * Keeps a sorted map from each item's generated key to the list positions that hold it, so the
 * list can be searched by key and, when duplicate keys are off, kept to one item per key. The
 * owning list reports clears and batches of add, remove and index-move changes through
 * OnItemsClearing and OnItemsChanging, which patch the map in place under SyncLock. Rebuild
 * instead recomputes the whole map and, with duplicates off, removes later duplicate-key items
 * from the list itself. CanInsertAt, CanSetAt and GetInsertableItems let callers test an insertion
 * before making it; GetInsertableItems does this by replaying a batch against a simulated map.
 * OnAdded and OnRemoved fire only for changes to the live map.
 */
using OblaRo.Extensions;

namespace OblaRo.Collections;

public class KeyedIndex<T, TKey>: ListIndex<T>
	where TKey: IComparable<TKey> 
{
	/// <summary>
	/// True only while Rebuild replays the list; the clearing and changing hooks return early
	/// during that window.
	/// </summary>
	protected bool IsRebuilding { get; private set; }
	private KeyGenerator<T, TKey> KeyGenerator { get; }
	/// <summary>
	/// Assigning a different comparer instance triggers a full Rebuild. It is used by KeysMatch and
	/// to de-duplicate key batches in GetEntries; the map's own lookups follow the
	/// SortedDictionary's default ordering of TKey.
	/// </summary>
	public IEqualityComparer<TKey> KeyEqualityComparer
	{
		get => _keyEqualityComparer;
		set
		{
			if (ReferenceEquals(_keyEqualityComparer, value))
			{
				return;
			}
			_keyEqualityComparer = value;
			Rebuild();
		}
	}

	/// <summary>
	/// Turning this off rebuilds and removes later duplicates from the list: keys [a, a, b] leave
	/// [a, b]. Turning it on rebuilds with nothing removed.
	/// </summary>
	public bool AllowDuplicateKeys
	{
		get => _allowDuplicateKeys;
		set
		{
			if (value == _allowDuplicateKeys)
			{
				return;
			}
			_allowDuplicateKeys = value;
			Rebuild();
		}
	}

	/// <summary>
	/// Counts distinct keys, not items; keyless items never get an entry.
	/// </summary>
	public int KeyCount => KeyMap.Count;
	private SortedDictionary<TKey, List<KeyMapEntry>> KeyMap { get; }
	private IEqualityComparer<TKey> _keyEqualityComparer = EqualityComparer<TKey>.Default;
	private bool _allowDuplicateKeys;

	public KeyedIndex(KeyGenerator<T, TKey> keyGenerator, IndexedList<T> list): base(list)
	{
		KeyMap = [];
		KeyGenerator = keyGenerator;
	}

	/// <summary>
	/// False when either item yields no key, including when both yield none.
	/// </summary>
	public virtual bool KeysMatch(T x, T y)
	{
		return TryGetKey(x, out var keyOfX)
			&& TryGetKey(y, out var keyOfY)
			&& KeyEqualityComparer.Equals(keyOfX, keyOfY);
	}

	public IReadOnlyArray<T> FindByKeys(IReadOnlyArray<TKey> keys)
	{
		return FindByKeys(keys, KeyMap);
	}

	/// <summary>
	/// A null key gives an empty result without taking the lock.
	/// </summary>
	public IReadOnlyArray<T> FindByKey(TKey key)
	{
		if (key is null)
		{
			return ReadOnlyArray<T>.Empty;
		}
		using var lock_ = TimedLocker.Lock(SyncLock);
        return FindByKeys(ReadOnlyArray.AsReadOnlyArrayOf(key));
	}

    /// <summary>
    /// Any argument that isn't a TKey, null included, gives -1.
    /// </summary>
    public int IndexOfKey(object? key)
    {
        if (key is TKey tKey)
        {
            return IndexOfKey(tKey);
        }
        return -1;
    }

	/// <summary>
	/// Entries are kept in insertion order, so they are sorted to return the smallest list index;
	/// FirstOrDefault yields null on no match, which becomes -1.
	/// </summary>
	public int IndexOfKey(TKey key)
	{
		using var lock_ = TimedLocker.Lock(SyncLock);
		return GetEntries(key, KeyMap)
			.OrderBy(i => i.Index)
			.FirstOrDefault()?.Index ?? -1;
	}

	/// <summary>
	/// Matches by the item's key, so a different item with an equal key is found too; a keyless
	/// item gives -1.
	/// </summary>
	public override int IndexOf(T item)
	{
		using var lock_ = TimedLocker.Lock(SyncLock);
		return GetEntries(item, KeyMap).OrderBy(i => i.Index).FirstOrDefault()?.Index ?? -1;
	}

	public override int LastIndexOf(T item)
	{
		using var lock_ = TimedLocker.Lock(SyncLock);
		return GetEntries(item, KeyMap).OrderBy(i => i.Index).LastOrDefault()?.Index ?? -1;
	}

	/// <summary>
	/// Indices come back in entry insertion order, not sorted.
	/// </summary>
	public override IReadOnlyArray<int> IndicesOf(T item)
	{
		using var lock_ = TimedLocker.Lock(SyncLock);
		return GetEntries(item, KeyMap).SelectToReadOnly(e => e.Index);
	}

	/// <summary>
	/// allowMatchAtIndex is false, so with duplicates off any existing entry with the same key
	/// refuses the set, even one already at index.
	/// </summary>
	public override bool CanSetAt(int index, T item)
	{
		using var lock_ = TimedLocker.Lock(SyncLock);
		return CanSetAtInternal(index, item, allowMatchAtIndex: false, KeyMap);
	}

	public override bool CanInsertAt(int index, T item)
	{
		using var lock_ = TimedLocker.Lock(SyncLock);
		return CanInsertAtInternal(index, item, KeyMap);
	}

	/// <summary>
	/// Replays the batch against a copy, so nothing live changes. The copy of allItems is rebuilt
	/// into a throwaway map, then each keyed item is accepted only if its key is not yet mapped.
	/// Each accepted item is recorded at the next position so later items in the batch see it, and
	/// keyless items are skipped. Example: allItems keys [a, b], items [c, a, c], index 1 gives
	/// [c].
	/// </summary>
	public override IReadOnlyArray<T> GetInsertableItems(IReadOnlyList<T> items, int index, IReadOnlyList<T> allItems)
	{
		if (AllowDuplicateKeys)
		{
			return items.ToReadOnly();
		}
        Guard.IsBetween(0, allItems.Count, index, nameof(index));
		var simulatedKeyMap = new SortedDictionary<TKey, List<KeyMapEntry>>();
		var workingCopy = new List<T>(allItems);
		var insertableItems = new List<T>();
		Rebuild(workingCopy, simulatedKeyMap);
		// Rebuilding the copy can drop duplicates and make it shorter than allItems, so the start
		// position is clamped.
		var i = Math.Min(index, workingCopy.Count);
		foreach (var item in items)
		{
			if (!TryGetKey(item, out _))
			{
				continue;
			}
			if (CanInsertAtInternal(i, item, simulatedKeyMap))
			{
				// The simulated map is not KeyMap, so OnAdded is not raised.
				AddToKeyMap(item, i, simulatedKeyMap);
				insertableItems.Add(item);
				Guard.IsBetween(0, workingCopy.Count, i);
				workingCopy.Insert(i, item);
				i++;
			}
		}
		return insertableItems.AsReadOnlyArray();
	}

	protected override void OnItemsClearing()
	{
		if (IsRebuilding)
		{
			return;
		}
		base.OnItemsClearing();
		using var lock_ = TimedLocker.Lock(SyncLock);
		ClearKeyMap(KeyMap);
	}

	protected override void OnItemsChanging(IReadOnlyArray<ItemChange<T>> changes)
	{
		if (IsRebuilding || changes.Count == 0)
		{
			return;
		}
		using var lock_ = TimedLocker.Lock(SyncLock);
		foreach (var change in changes)
		{
			switch (change.Change)
			{
				case ItemChange.ItemChangeType.Add:
					AddToKeyMap(change.Item, change.CurrentIndex, KeyMap);
					break;
				case ItemChange.ItemChangeType.Remove:
					RemoveFromKeyMap(change.Item, change.PreviousIndex, KeyMap);
					break;
				case ItemChange.ItemChangeType.ChangeIndex:
					UpdateKeyMap(change.Item, change.PreviousIndex, change.CurrentIndex, KeyMap);
					break;
				default:
					throw new ArgumentOutOfRangeException();
			}
		}
		// After the batch is applied, no two entries may share one list index; this collects every
		// index held by more than one entry and the guard requires none.
		var dupes = KeyMap.Values
			.SelectMany(v => v)
			.ToArray()
			.GroupBy(e => e.Index)
			.Where(g => g.Count() > 1)
			.Select(g => g.Key)
			.ToArray();
		Guard.IsCountBetween(0, 0, dupes);
	}

	/// <summary>
	/// A false return means the item has no key and is left out of the map.
	/// </summary>
	protected bool TryGetKey(T item, out TKey key)
	{
		return KeyGenerator.Invoke(item, out key);
	}

	/// <summary>
	/// Clears and recomputes the map from the current list while holding SyncLock and the list's
	/// SyncRoot, inside the list's notification-suspension scope. A call made while already
	/// rebuilding returns at once, and IsRebuilding is reset in the finally.
	/// </summary>
	protected void Rebuild()
	{
		using var lock_ = TimedLocker.Lock(SyncLock);
		if (IsRebuilding)
		{
			return;
		}
		try
		{
			KeyMap.Clear();
			var list = List;
			if (list is null || list.Count == 0)
			{
				return;
			}
			IsRebuilding = true;
			using var listLock = TimedLocker.Lock(list.SyncRoot);
			using var scope = list.BeginNotifySuspensionScope();
			Rebuild(List, KeyMap);
		}
		finally
		{
			IsRebuilding = false;
		}
	}

	/// <summary>
	/// Moves the item's entry from oldKey to its current key, keeping its list index. Returns false
	/// when the item now has no key, when oldKey is unmapped, or when the new key is taken while
	/// duplicates are off. Exactly one entry under oldKey must match the item.
	/// </summary>
	protected bool UpdateKey(T item, TKey oldKey)
	{
		int indexInList;
		IndexedList<T> list;
		using (TimedLocker.Lock(SyncLock))
		{
			if (!TryGetKey(item, out var newKey))
			{
				return false;
			}
			if (!KeyMap.ContainsKey(oldKey))
			{
				return false;
			}
			var existingEntries = KeyMap[oldKey];
			var existingEntriesMatchingItem = existingEntries
				.Where(i => ItemsMatch(i.Item, item))
				.ToArray();
			Guard.IsCountBetween(1, 1, existingEntriesMatchingItem, "entries");
			var existingEntryMatchingItem = existingEntriesMatchingItem[0];
			existingEntries.Remove(existingEntryMatchingItem);
			// Dropping the emptied list keeps KeyCount to keys that still have entries.
			if (existingEntries.Count == 0)
			{
				KeyMap.Remove(oldKey);
			}
			if (AllowDuplicateKeys || GetEntries(newKey, KeyMap).Count == 0)
			{
				return AddToKeyMap(item, existingEntryMatchingItem.Index, KeyMap);
			}
			indexInList = existingEntryMatchingItem.Index;
			OnRemoved(item);
		}
		// Duplicate key: the item's key now matches another item's key, so it has no correct
		// position while it maps to its old key. If it is still sitting at its old position,
		// remove it; otherwise it is left alone.
		list = List;
		// This runs after SyncLock is released, and it checks again that the recorded slot is in
		// range and still holds the item.
		if (indexInList.IsBetween(0, list.Count - 1) && ItemsMatch(list[indexInList], item))
		{
			Log.Warning(
				$"Dropping '{item}' from a unique-key list: its key changed to one " +
				$"already held by another item at index {indexInList}."
				, LogAspect.Record_State
			);
			list.RemoveRange(indexInList, 1);
		}
		else
		{
			Log.Warning(
				$"Unindexed '{item}' in a unique-key list: its key changed to one " +
				$"already held by another item, but it was not at index {indexInList}."
				, LogAspect.Record_State
			);
		}
		return false;
	}

	protected IReadOnlyArray<T> FindByKeys(
		IReadOnlyArray<TKey> keys,
		SortedDictionary<TKey, List<KeyMapEntry>> map
	)
	{
		return GetEntries(keys, map).SelectToReadOnly(m => m.Item);
	}

	protected IReadOnlyArray<KeyedIndex<T,TKey>.KeyMapEntry> GetEntries(
		T item,
		SortedDictionary<TKey, List<KeyMapEntry>> map
	)
	{
		if (!TryGetKey(item, out var key))
		{
			return ReadOnlyArray<KeyMapEntry>.Empty;
		}
		return GetEntries(key, map);
	}

	/// <summary>
	/// Returns a copy, so callers can't alter the map's lists.
	/// </summary>
	protected IReadOnlyArray<KeyedIndex<T,TKey>.KeyMapEntry> GetEntries(
		TKey key,
		SortedDictionary<TKey, List<KeyMapEntry>> map
	)
	{
		if (map.TryGetValue(key, out var entries))
		{
			return entries.ToArray().AsReadOnlyArray();
		}
		return ReadOnlyArray<KeyMapEntry>.Empty;
	}

	/// <summary>
	/// Keys are sorted and then de-duplicated with KeyEqualityComparer, so results come grouped by
	/// ascending key and a repeated key adds its entries once. Example: keys [b, a, b] give a's
	/// entries, then b's.
	/// </summary>
	protected IReadOnlyArray<KeyMapEntry> GetEntries(
		IReadOnlyArray<TKey> keys,
		SortedDictionary<TKey, List<KeyMapEntry>> map
	)
	{
		if (keys.Count == 0)
		{
			return ReadOnlyArray<KeyMapEntry>.Empty;
		}
		var entries = new List<KeyMapEntry>();
		keys = keys
			.OrderBy(k => k)
			.Distinct(KeyEqualityComparer)
			.ToReadOnly();
		foreach (var key in keys)
		{
			if (map.TryGetValue(key, out var entr))
			{
				entries.AddRange(entr);
			}
		}
		return entries.AsReadOnlyArray();
	}

	private bool CanInsertAtInternal(int index, T item, SortedDictionary<TKey, List<KeyMapEntry>> map)
	{
		// Duplicate keys are allowed
		if (AllowDuplicateKeys)
		{
			// No reason to sanity check any duplicates for position
			return true;
		}
		// Duplicate keys are NOT allowed
		var entries = GetEntries(item, map);
		if (entries.Count > 0)
		{
			// Can't insert a duplicate if there are already entries
			return false;
		}
		// Dupe-free inserts are a go!
		return true;
	}

	/// <summary>
	/// With allowMatchAtIndex true, an entry already at index is tolerated; any other entry with
	/// the same key fails.
	/// </summary>
	private bool CanSetAtInternal(
		int index,
		T item,
		bool allowMatchAtIndex,
		SortedDictionary<TKey, List<KeyMapEntry>> map
	)
	{
		// Duplicate keys are allowed
		if (AllowDuplicateKeys)
		{
			// No reason to sanity check any duplicates for position
			return true;
		}
		// Duplicate keys are NOT allowed
		var entries = GetEntries(item, map);
		foreach (var entry in entries)
		{
			if (entry.Index == index && allowMatchAtIndex)
			{
				// Subtle!
				// Allow updates if the match is already in the right place and matches the item
				continue;
			}
			// 1. There's a dupe
			// 2. It's not where it needs to be if we managed to insert this item
			return false;
		}
		// 1. The position is valid
		// 2. No other item violate key constraints
		return true;
	}

	/// <summary>
	/// Walks source in order, keeping the first item for each key and removing later duplicates
	/// from source itself. After a removal, i is stepped back so the item that shifted into slot i
	/// is not skipped. Keyless items stay in source but get no entry. Example: keys [a, b, a] leave
	/// [a, b].
	/// </summary>
	private void Rebuild(IList<T> source, SortedDictionary<TKey, List<KeyMapEntry>> map)
	{
		for (var i = 0; i < source.Count; i++)
		{
			var item = source[i];
			if (false == CanSetAtInternal(i, item, allowMatchAtIndex: true, map))
			{
				source.RemoveAt(i);
				i--;
				continue;
			}
			AddToKeyMap(item, i, map);
		}
	}

	/// <summary>
	/// Returns false for keyless items, which are left unmapped.
	/// </summary>
	private bool AddToKeyMap(T item, int index, SortedDictionary<TKey, List<KeyMapEntry>> map)
	{
		if (!TryGetKey(item, out var key))
		{
			return false;
		}
		Guard.IsNotNull(item, nameof(item));
		var entryList = GetEntryList(key, map);
		var entry = new KeyMapEntry(index, item);
		entryList.Add(entry);
		if (ReferenceEquals(map, KeyMap))
		{
			OnAdded(item);
		}
		return true;
	}

	/// <summary>
	/// Entries are mutable objects, so setting Index moves the item in the map without re-inserting
	/// it.
	/// </summary>
	private bool UpdateKeyMap(T item, int oldIndex, int newIndex, SortedDictionary<TKey, List<KeyMapEntry>> map)
	{
		if (!TryGetEntry(item, oldIndex, out var entry, out _, map))
		{
			return false;
		}
		entry.Index = newIndex;
		return true;
	}

	/// <summary>
	/// Finds the entry by the item's key and index, and returns false if there is none.
	/// </summary>
	private bool RemoveFromKeyMap(T item, int index, SortedDictionary<TKey, List<KeyMapEntry>> map)
	{
		if (!TryGetEntry(item, index, out var entry, out var entries, map))
		{
			return false;
		}
		entries.Remove(entry);
		if (entries.Count == 0 && TryGetKey(item, out var key))
		{
			map.Remove(key);
		}
		if (ReferenceEquals(map, KeyMap))
		{
			OnRemoved(item);
		}
		return true;
	}

	/// <summary>
	/// The values are copied first because KeyMap is cleared before OnRemoved runs for each entry.
	/// </summary>
	private void ClearKeyMap(SortedDictionary<TKey, List<KeyMapEntry>> map)
	{
		var allItems = map.Values.ToList();
		KeyMap.Clear();
		foreach (var item in allItems.SelectMany(x => x))
		{
			OnRemoved(item.Item);
		}
	}

	/// <summary>
	/// Succeeds only when exactly one entry under the item's key has this index. allEntries is then
	/// the map's own list, so callers can remove from it.
	/// </summary>
	private bool TryGetEntry(
		T item,
		int index,
		out KeyMapEntry itemEntry,
		out List<KeyMapEntry> allEntries,
		SortedDictionary<TKey, List<KeyMapEntry>> map
	)
	{
		itemEntry = null;
		allEntries = null;
		if (!TryGetKey(item, out var key))
		{
			return false;
		}
		Guard.IsNotNull(item, nameof(item));
		using (TimedLocker.Lock(SyncLock))
		{
			allEntries = GetEntryList(key, map);
			var matchingEntries = allEntries.Where(e => e.Index == index).ToArray();
			if (matchingEntries.Length == 1)
			{
				itemEntry = matchingEntries[0];
				return true;
			}
		}
		return false;
	}

	/// <summary>
	/// A key not yet mapped gets a new empty list stored in the map, so the caller can add to it
	/// directly.
	/// </summary>
	private List<KeyMapEntry> GetEntryList(TKey key, SortedDictionary<TKey, List<KeyMapEntry>> map)
	{
		using var lock_ = TimedLocker.Lock(SyncLock);
		if (map.TryGetValue(key, out var entries))
		{
			return entries;
		}
		entries = [];
		map.Add(key, entries);
		return entries;
	}

	/// <summary>
	/// Raised only for changes to KeyMap itself, never for simulated maps.
	/// </summary>
	protected virtual void OnAdded(T item)
	{
	}

	protected virtual void OnRemoved(T item)
	{
	}

	/// <summary>
	/// Index is mutable so index moves update it in place; Item stays fixed.
	/// </summary>
	protected class KeyMapEntry
	{
		public readonly T Item;
		public int Index;

		public KeyMapEntry(int index, T item)
		{
			Index = index;
			Item = item;
		}
	}
}
