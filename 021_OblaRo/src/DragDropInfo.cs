/*
 * Describes one drag-and-drop gesture: what is dragged, where it came from, what it lands on, the
 * operation, a message and a point. Index properties start at -1 and collections at an empty
 * ReadOnlyArray, so an untouched instance has no source or target position.
 */
using OblaRo.Collections;
using OblaRo.Spatial;
using System.Collections;
using System.Collections.Generic;

namespace OblaRo
{
    public class DragDropInfo : ConstructibleObject<DragDropInfo>, IDragDropInfo
    {
        public IReadOnlyArray Dragging { get; set; } = ReadOnlyArray.Empty;

        /// <summary>
        /// -1 marks an unset index; DraggedFromLastIndex and DroppedAtIndex use the same marker.
        /// </summary>
        public int DraggedFromIndex { get; set; } = -1;

        public int DraggedFromLastIndex { get; set; } = -1;

        public IEnumerable DraggedFromCollection { get; set; } = ReadOnlyArray.Empty;

        public int DroppedAtIndex { get; set; } = -1;

        public IEnumerable DroppedIntoCollection { get; set; } = ReadOnlyArray.Empty;

        public DragDropInfo()
        {
        }

        /// <summary>
        /// Assignments copy references, so the destination shares Dragging, both collections,
        /// DroppedOnto and Point with this instance.
        /// </summary>
        public override void CopyTo(DragDropInfo destination, bool deepCopy = false)
        {
            destination.DragType = DragType;
            destination.Dragging = Dragging;
            destination.DraggedFromIndex = DraggedFromIndex;
            destination.DraggedFromLastIndex = DraggedFromLastIndex;
            destination.DraggedFromCollection = DraggedFromCollection;
            destination.DroppedOnto = DroppedOnto;
            destination.DroppedAtIndex = DroppedAtIndex;
            destination.DroppedIntoCollection = DroppedIntoCollection;
            destination.Operation = Operation;
            destination.DropPosition = DropPosition;
            destination.Message = Message;
            destination.Point = Point;
        }

        public DragType DragType { get; set; }

        public object DroppedOnto { get; set; }

        /// <summary>
        /// Valid only when the operation is not None and both Dragging and DroppedOnto are
        /// non-null; DroppedOnto has no default, so a fresh instance never counts as a valid drop.
        /// </summary>
        public bool IsValidDrop => Operation != DragDropOperation.None &&
                Dragging != null && DroppedOnto != null;

        public bool IsCopyModifierActive { get; set; }

        public DragDropOperation Operation { get; set; }

        public DropPosition DropPosition { get; set; }

        public string Message { get; set; }

        public Point Point { get; set; }
    }
}
