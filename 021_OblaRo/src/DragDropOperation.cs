/*
 * Drag-and-drop operation kinds; None is zero, so a default-initialized value means no operation.
 */
namespace OblaRo
{
    public enum DragDropOperation
    {
        None,
        Copy,
        Link,
        Reparent,
        Reorder
    }
}
