using OblaRo.Drawing;
using OblaRo.Models;

namespace OblaRo.Collections;

/// <summary>
/// Represents a change made to a <see cref="IRecordCollection"/> that indicates that an item was moved within the
/// collection.
/// </summary>
public class RecordCollectionIndexChange : RecordCollectionChange
{
    /// <summary>
    /// Initializes a new instance of the <see cref="RecordCollectionIndexChange"/> class using the specified <paramref name="item"/>,
    /// <paramref name="previousIndex"/> and <paramref name="currentIndex"/>.
    /// </summary>
    /// <param name="item">
    /// The item that was moved within the collection.
    /// </param>
    /// <param name="previousIndex">
    /// The previous collection index of <paramref name="item"/>.
    /// </param>
    /// <param name="currentIndex">
    /// The current collection index of <paramref name="item"/>.
    /// </param>
    /// <exception cref="ArgumentException">
    /// <paramref name="previousIndex"/> is less than zero. - OR - <paramref name="currentIndex"/> is less than zero.
    /// </exception>
    public RecordCollectionIndexChange(IRecord item, int previousIndex, int currentIndex)
        : base(item, ItemChangeType.ChangeIndex, previousIndex, currentIndex)
    {
        // Instances are never mutated. ChangeIndex builds a new one, so a 2→5 change given
        // ChangeIndex(7) yields 5→7, or 2→7 when doNotChangePreviousIndex is true.
        Item = item;
    }

    /// <summary>
    /// Updates the <see cref="ItemChange.CurrentIndex"/> to the specified new index and returns a new instance
    /// containing the change in index.
    /// </summary>
    /// <param name="newIndex">
    /// The new collection index of the item.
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
        new RecordCollectionIndexChange(Item,
            doNotChangePreviousIndex ? PreviousIndex : CurrentIndex, newIndex);

    /// <summary>
    /// Returns the item that changed index within the collection.
    /// </summary>
    /// <value>
    /// An <see cref="IRecord"/> object that changed index within the collection.
    /// </value>
    public IRecord Item { get; }

    /// <inheritdoc />
    public override RecordKey RecordKey => Item.RecordKey;
}
