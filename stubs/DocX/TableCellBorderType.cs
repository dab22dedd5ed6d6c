// Stand-in for DocX (not served here): the sides of a table cell that take a border.
namespace Novacode;

public enum TableCellBorderType
{
    Top,
    Bottom,
    Right,
}
