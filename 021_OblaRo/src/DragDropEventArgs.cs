/*
 * Carries a DragDropInfo to event handlers, which set IsHandled to mark the drop as dealt with.
 */
using System;

namespace OblaRo
{
    public class DragDropEventArgs : EventArgs
    {
        public DragDropEventArgs(DragDropInfo dragDrop)
        {
            DragDrop = dragDrop;
        }

        public DragDropInfo DragDrop { get; }

        public bool IsHandled { get; set; }
    }
}
