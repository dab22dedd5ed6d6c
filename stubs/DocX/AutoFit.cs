// Stand-in for DocX (not served here): how a table sizes its columns.
namespace Novacode;

public enum AutoFit
{
    /// <summary>The columns keep the widths set with Table.SetWidths.</summary>
    ColumnWidth,
}
