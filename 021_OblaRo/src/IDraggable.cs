namespace OblaRo
{
    /// <summary>
    /// Marks an item that the user can drag; a drop target reads it back from
    /// <see cref="IDragDropInfo.Dragging"/>.
    /// </summary>
    public interface IDraggable
    {
    }
}
