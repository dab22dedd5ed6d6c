namespace OblaRo;

/// <summary>
/// Specifies the different operations that can occur as the result of a drag-and-drop event.
/// </summary>
[Flags]
public enum DropPosition
{
    /// <summary>
    /// A drop not allowed at this time.
    /// </summary>
    None = 0,

    /// <summary>
    /// The dragged object(s) are being dropped before the <see cref="IDragDropInfo.DroppedOnto"/> item.
    /// </summary>
    BeforeItem = 1,

    /// <summary>
    /// The dragged object(s) are being dropped after the <see cref="IDragDropInfo.DroppedOnto"/> item.
    /// </summary>
    AfterItem = BeforeItem << 1,

    /// <summary>
    /// The dragged object(s) are being dropped onto the <see cref="IDragDropInfo.DroppedOnto"/> item.
    /// </summary>
    OnItem = AfterItem << 1
}
