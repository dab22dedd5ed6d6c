/*
 * Kinds of dragged data; Unknown is zero, so it is the default value.
 */
namespace OblaRo
{
    public enum DragType
    {
        Unknown,
        Color,
        FilesystemPaths,
        RecordTreeNodes,
    }
}
