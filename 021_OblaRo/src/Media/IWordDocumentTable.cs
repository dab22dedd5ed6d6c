/*
 * Table view giving its rows as a read-only array of row interfaces.
 */
using OblaRo.Collections;

namespace OblaRo.Media;

public interface IWordDocumentTable
{
    IReadOnlyArray<IWordDocumentTableRow> Rows { get; }
}
