using OblaRo.Drawing;
using OblaRo.Models;

namespace OblaRo.Collections;

/// <summary>
/// Represents a <see cref="RecordCollectionChange"/> object that indicates that an item was added to a collection.
/// </summary>
public class RecordCollectionAdd : RecordCollectionChange
{
    /// <summary>
    /// Initializes a new instance of the <see cref="RecordCollectionAdd"/> class that indicates that the specified
    /// item represented by <paramref name="item"/> was added to a collection.
    /// </summary>
    /// <param name="item">
    /// The item that was added.
    /// </param>
    /// <param name="currentIndex">
    /// The collection index of the added item.
    /// </param>
    /// <exception cref="ArgumentException">
    /// <paramref name="currentIndex"/> is less than zero.
    /// </exception>
    public RecordCollectionAdd(IRecord item, int currentIndex) : this(item, currentIndex, -1)
    {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="RecordCollectionAdd"/> class that indicates that the specified
    /// item represented by <paramref name="item"/> was added to a collection.
    /// </summary>
    /// <param name="item">
    /// The item that was added.
    /// </param>
    /// <param name="previousIndex">
    ///The collection index of the added item prior to being added.
    /// </param>
    /// <param name="currentIndex">
    /// The current collection index of the added item.
    /// </param>
    /// <exception cref="ArgumentException">
    /// <paramref name="currentIndex"/> is less than zero.
    /// </exception>
    protected RecordCollectionAdd(IRecord item, int currentIndex, int previousIndex)
        : base(item, ItemChangeType.Add, previousIndex, currentIndex)
    {
        // This protected constructor takes (item, currentIndex, previousIndex), the reverse of
        // RecordCollectionRemove's order. ChangeIndex therefore passes newIndex first. The public
        // constructor sets PreviousIndex to -1. With doNotChangePreviousIndex the old
        // PreviousIndex is kept; otherwise the old CurrentIndex becomes the previous one.
        Item = item;
    }

    /// <summary>
    /// Updates the <see cref="ItemChange.CurrentIndex"/> to the specified new index and returns a new instance
    /// containing the change in index.
    /// </summary>
    /// <param name="newIndex">
    /// The new index of the added item.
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
        new RecordCollectionAdd(Item, newIndex, doNotChangePreviousIndex ? PreviousIndex : CurrentIndex);

    /// <summary>
    /// Gets the item that was added to the collection.
    /// </summary>
    /// <value>
    ///The item that was added to the collection.
    /// </value>
    public IRecord Item { get; }

    /// <inheritdoc />
    public override RecordKey RecordKey => Item.RecordKey;
}
