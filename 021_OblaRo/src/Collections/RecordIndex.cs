using OblaRo.Models;
using OblaRo.Extensions;

namespace OblaRo.Collections;

/// <summary>
/// Provides a method to perform tasks associated with indexing items within an <see cref="IndexedList{TItem}"/>
/// using a primary key.
/// </summary>
/// <typeparam name="TItem">
/// The type of items to index.
/// </typeparam>
public class RecordIndex<TItem>
    : KeyedIndex<TItem, RecordKey> where TItem : class, IRecord
{
    /// <summary>
    /// Initializes a new instance of the <see cref="RecordIndex{TItem}"/> class that indexes records within the
    /// specified <paramref name="list"/> using a default <see cref="RecordKey"/> generator.
    /// </summary>
    /// <param name="list">
    /// The list to manage.
    /// </param>
    /// <exception cref="ArgumentNullException">
    /// <paramref name="list"/> is <see langword="null"/>.
    /// </exception>
    public RecordIndex(IndexedList<TItem> list)
        : this(RecordKeyGenerator, list)
    {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="RecordIndex{TItem}"/> class with the specified
    /// <paramref name="keyGenerator"/> and <paramref name="list"/>
    /// </summary>
    /// <param name="keyGenerator">
    /// The delegate used to generate a value to use as a key for an item added to <paramref name="list"/>. This value
    /// cannot be <see langword="null"/>.
    /// </param>
    /// <param name="list">
    /// The index to manage.
    /// </param>
    /// <exception cref="ArgumentNullException">
    /// <paramref name="keyGenerator"/> is <see langword="null"/> - OR - <paramref name="list"/> is
    /// <see langword="null"/>.
    /// </exception>
    public RecordIndex(KeyGenerator<TItem, RecordKey> keyGenerator, IndexedList<TItem> list) :
        base(keyGenerator, list)
    {
    }

    /// <summary>
    /// Returns a collection containing the records found in the index.
    /// </summary>
    /// <typeparam name="TRecord">
    /// The type of record to return.
    /// </typeparam>
    /// <param name="ids">
    /// A collection of primary key IDs associated to records within this index.
    /// </param>
    /// <returns>
    /// An <see cref="IReadOnlyArray{T}"/> containing the records found in this index.
    /// </returns>
    public IReadOnlyArray<TRecord> FindRecords<TRecord>(IReadOnlyArray<int> ids)
        where TRecord : class, IRecord
    {
        // Keys are built for TRecord from the raw ids. An empty id list returns the shared empty
        // array without querying the index.
        var keys = RecordKey.CreateEach<TRecord>(ids);

        if (keys.Count == 0)
        {
            return ReadOnlyArray<TRecord>.Empty;
        }

        // Results not of type TRecord are dropped, so the result can be shorter than ids when an
        // id is missing or belongs to another type.
        return FindByKeys(keys).ToArrayWhereOfType<TRecord>().AsReadOnlyArray();
    }

    /// <inheritdoc />
    protected override void OnAdded(TItem item)
    {
        base.OnAdded(item);
        // Subscribing lets the index re-key a record whose primary key is assigned after it was
        // added.
        item.PrimaryKeySet += HandlePrimaryKeySet;
    }

    /// <inheritdoc />
    protected override void OnRemoved(TItem item)
    {
        base.OnRemoved(item);
        // Unsubscribing stops removed records from updating this index and drops the event's
        // reference from the record to the index.
        item.PrimaryKeySet -= HandlePrimaryKeySet;
    }

    private void HandlePrimaryKeySet(object? sender, ValueChangeEventArgs<int> e)
    {
        var item = (TItem)sender!;

        if (RecordKeyGenerator(item, out var key))
        {
            // The key passed to UpdateKey carries the previous primary key value from the event,
            // not the record's current one.
            var newKey = key.SetPrimaryKey(e.PreviousValue);
            UpdateKey(item, newKey);
        }
    }

    /// <summary>
    /// A record whose key IsEmpty makes the generator report no key, so a primary key change on it
    /// is ignored by the handler above.
    /// </summary>
    private static bool RecordKeyGenerator(TItem record, out RecordKey key)
    {
        key = record.RecordKey;
        return !key.IsEmpty;
    }
}
