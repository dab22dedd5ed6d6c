/*
 * Declares drag-over, dropping and dropped events, each carrying DragDropEventArgs, on top of
 * INotify.
 */
using System;

namespace OblaRo.Services;

public interface IDragDropListener : INotify
{
    event EventHandler<DragDropEventArgs> DragOver;
    event EventHandler<DragDropEventArgs> Dropping;
    event EventHandler<DragDropEventArgs> Dropped;
}
