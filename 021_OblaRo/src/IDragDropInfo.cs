using OblaRo.Collections;
using OblaRo.Spatial;

namespace OblaRo;

/// <summary>
/// Provides information pertaining to an event that occurred as a result of a drag-and-drop operation.
/// </summary>
public interface IDragDropInfo : ICopyable<DragDropInfo>
{
    /// <summary>
    /// Gets the type of item being dropped.
    /// </summary>
    /// <value>
    /// A <see cref="DragType"/> object that indicates the type of item being dragged.
    /// </value>
    DragType DragType { get; }

    /// <summary>
    /// Gets a collection of objects being dragged and dropped as a result of this drag-and-drop operation.
    /// </summary>
    /// <value>
    /// A <see cref="IReadOnlyArray{T}"/> that contains the objects that are being dragged and dropped as a result
    /// of a drag-and-drop operation.
    /// </value>
    IReadOnlyArray Dragging { get; }

    /// <summary>
    /// Gets the original collection index of <see cref="Dragging"/> prior to being dropped.
    /// </summary>
    /// <value>
    /// The original position, in the source collection, of where the <see cref="Dragging"/> was taken from.
    /// </value>
    int DraggedFromIndex { get; }

    /// <summary>
    /// Gets the original index of the last drag item prior to being dropped.
    /// </summary>
    /// <value>
    /// If multiple items were dragged, the original position of the last item in the source collection.
    /// </value>
    int DraggedFromLastIndex { get; }

    /// <summary>
    /// Gets the collection that the item was being dragged and dropped from.
    /// </summary>
    /// <value>
    /// The collection that contained the item that was being dragged and dropped from.
    /// </value>
    System.Collections.IEnumerable DraggedFromCollection { get; }

    /// <summary>
    /// Gets the item which the <see cref="Dragging"/> was dropped onto.
    /// </summary>
    /// <value>
    /// The item that the dragged item was dropped onto.
    /// </value>
    /// <remarks>
    /// This value can be a <see langword="null"/> reference.
    /// </remarks>
    object? DroppedOnto { get; }

    /// <summary>
    /// Gets the index of the index where the <see cref="Dragging"/> was dropped at.
    /// </summary>
    /// <value>
    /// The collection index of where the drag item was dropped into a collection. If there is no collection, then
    /// this value is <c>-1</c>.
    /// </value>
    int DroppedAtIndex { get; }

    /// <summary>
    /// Gets the collection that the item was dropped into.
    /// </summary>
    /// <value>
    /// The collection where the drag item was dropped into.
    /// </value>
    System.Collections.IEnumerable DroppedIntoCollection { get; }

    /// <summary>
    /// Gets the position with respect to where the <see cref="Dragging"/> was dropped.
    /// </summary>
    /// <value>
    /// One of the <see cref="DropPosition"/> enumeration values that indicates the exact position
    /// the item was dropped in respect to the <see cref="DroppedOnto"/> item.
    /// </value>
    DropPosition DropPosition { get; }

    /// <summary>
    /// Gets a value that determines whether or not a drop is allowed at the moment.
    /// </summary>
    /// <value>
    /// <see langword="true"/> if the drag-and-drop operation is valid; otherwise, <see langword="false"/>.
    /// </value>
    bool IsValidDrop { get; }

    /// <summary>
    /// Gets a value that determines if the copy modifier key is active.
    /// </summary>
    /// <value>
    /// <see langword="true"/> if the copy modifier key is active; otherwise, <see langword="false"/>.
    /// </value>
    bool IsCopyModifierActive { get; }

    /// <summary>
    /// Gets the drag-and-drop operation to be performed.
    /// </summary>
    /// <value>
    /// One of the <see cref="DragDropOperation"/> enumeration values that indicates the type of operation to
    /// perform.
    /// </value>
    DragDropOperation Operation { get; }

    /// <summary>
    /// Nullable, so consumers must handle a drop with no message.
    /// </summary>
    string? Message { get; }

    Point Point { get; }
}
