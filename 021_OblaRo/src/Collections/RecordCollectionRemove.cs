using OblaRo.Drawing;
using OblaRo.Models;

namespace OblaRo.Collections;

/// <summary>
/// Represents a <see cref="RecordCollectionChange"/> object that indicates that an item was removed from a collection.
/// </summary>
public class RecordCollectionRemove : RecordCollectionChange
{
    /// <summary>
    /// Initializes a new instance of the <see cref="RecordCollectionRemove"/> class that indicates that the
    /// specified <paramref name="record"/> had been removed from the collection.
    /// </summary>
    /// <param name="record">
    /// The item that was removed.
    /// </param>
    /// <param name="previousIndex">
    ///The collection index of <paramref name="record"/> prior to being removed.
    /// </param>
    /// <exception cref="ArgumentException">
    /// <paramref name="previousIndex"/> is less than zero.
    /// </exception>
    public RecordCollectionRemove(IRecord record, int previousIndex) : this(record.RecordKey, previousIndex)
    {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="RecordCollectionRemove"/> class that indicates that the
    /// specified item, represented by <paramref name="item"/> had been removed from the collection.
    /// </summary>
    /// <param name="item">
    /// The <see cref="RecordKey"/> of the item that was removed.
    /// </param>
    /// <param name="previousIndex">
    ///The collection index of the removed item prior to being removed.
    /// </param>
    /// <exception cref="ArgumentException">
    /// <paramref name="previousIndex"/> is less than zero.
    /// </exception>
    public RecordCollectionRemove(RecordKey item, int previousIndex) : this(item, previousIndex, -1)
    {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="RecordCollectionRemove"/> class that indicates that the
    /// specified item, represented by <paramref name="item"/> had been removed from the collection.
    /// </summary>
    /// <param name="item">
    /// The <see cref="RecordKey"/> of the item that was removed.
    /// </param>
    /// <param name="previousIndex">
    ///The collection index of the removed item prior to being removed.
    /// </param>
    /// <param name="currentIndex">
    /// The current collection index of the removed item.
    /// </param>
    /// <exception cref="ArgumentException">
    /// <paramref name="previousIndex"/> is less than zero.
    /// </exception>
    protected RecordCollectionRemove(RecordKey item, int previousIndex, int currentIndex)
        : base(item, ItemChangeType.Remove, previousIndex, currentIndex)
    {
        // Only the key is kept, not the record. The IRecord overload reads record.RecordKey at
        // construction, so the key must already be valid when the removal is reported. The public
        // constructors set CurrentIndex to -1. ChangeIndex builds a new remove from this key,
        // moving the old CurrentIndex into PreviousIndex unless doNotChangePreviousIndex is set,
        // in which case the original PreviousIndex is kept.
        Item = item;
    }

    /// <summary>
    /// Updates the <see cref="ItemChange.CurrentIndex"/> to the specified new index and returns a new instance
    /// containing the change in index.
    /// </summary>
    /// <param name="newIndex">
    /// The new index of the removed item.
    /// </param>
    /// <param name="doNotChangePreviousIndex">
    /// If <see langword="true"/>, returns a new instance of the change in index with the <see cref="ItemChange.PreviousIndex"/> constant; otherwise, <see langword="false"/>.
    /// </param>
    /// <returns>
    /// A new <see cref="ItemChange"/> object representing the change in index for the item.
    /// </returns>
    /// <exception cref="InvalidOperationException">
    /// This instance of the <see cref="ItemChange"/> object is immutable.
    /// </exception>
    /// <exception cref="ArgumentException">
    /// <paramref name="newIndex"/> is less than zero.
    /// </exception>
    public override ItemChange ChangeIndex(int newIndex, bool doNotChangePreviousIndex = false) =>
        new RecordCollectionRemove(Item,
            doNotChangePreviousIndex ? PreviousIndex : CurrentIndex, newIndex);

    /// <summary>
    /// Gets the item that was removed from the collection.
    /// </summary>
    /// <value>
    ///The <see cref="RecordKey"/> of the item that was removed from the collection.
    /// </value>
    public RecordKey Item { get; }

    /// <inheritdoc />
    public override RecordKey RecordKey => Item;
}
