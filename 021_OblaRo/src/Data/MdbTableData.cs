/*
 * Holds one table's name, its column names and its rows, each row a list of string cell values.
 */
using System.Collections.Generic;

namespace OblaRo.Data
{
    public class MdbTableData
    {
        public required string TableName { get; init; }
        public required IReadOnlyList<string> ColumnNames { get; init; }
        public required IReadOnlyList<IReadOnlyList<string>> Rows { get; init; }
    }
}
