/*
 * Matches L2 media whose BatesNumber is one of a given list of strings; sources that are not for
 * L2 media types are reported as invalid.
 */
using OblaRo.Extensions;
using OblaRo.Models;

namespace OblaRo.Data;

public sealed class BatesNumberInFilter : StringInRecordFilter
{
    public BatesNumberInFilter(params string[] batesNumbers)
        : base("BatesNumber", batesNumbers)
    {
    }

    /// <inheritdoc />
    public override IRecordFilter Clone()
    {
        // Clone builds its array from Values after WhereNotNull, so the copy holds its own array
        // rather than the original's.
        return new BatesNumberInFilter(Values.WhereNotNull().ToArray());
    }

    /// <inheritdoc />
    public override bool TryGetRecordValue(IRecord record, out string recordValue)
    {
        if (record is not IL2Media l2)
        {
            recordValue = string.Empty;
            return false;
        }

        recordValue = l2.BatesNumber ?? string.Empty;
        return true;
    }

    /// <inheritdoc />
    public override bool IsValidForSource(IRecordSource source)
    {
        return source.IsSourceForAnyType(MediaRecord.L2Types);
    }
}
