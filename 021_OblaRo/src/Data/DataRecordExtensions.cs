/*
 * Finds a column's ordinal by case-insensitive name, taking the first match; when no name matches,
 * it falls back to IDataRecord.GetOrdinal and that method's own lookup and errors.
 */
using System;
using System.Data;

namespace OblaRo.Data
{
    public static class DataRecordExtensions
    {
        public static int GetOrdinalFirstMatch(this IDataRecord record, string name)
        {
            for (int i = 0; i < record.FieldCount; i++)
            {
                if (string.Equals(record.GetName(i), name, StringComparison.OrdinalIgnoreCase))
                {
                    return i;
                }
            }

            return record.GetOrdinal(name);
        }
    }
}
