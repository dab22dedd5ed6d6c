/*
 * Holds a table's rows, starting empty; ToString gives a summary such as {Table, 3 rows}.
 */
using OblaRo.Collections;
namespace OblaRo.Media;
public class WordDocumentTable:IWordDocumentTable
{
    public override string ToString()
    {
        return $"{{Table, {Rows?.Count} rows}}";
    }
    public IReadOnlyArray<IWordDocumentTableRow> Rows {get;set;}=ReadOnlyArray<IWordDocumentTableRow>.Empty;
}
