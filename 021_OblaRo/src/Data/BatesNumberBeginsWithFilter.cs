/*
 * Prefix filter on BatesNumber that applies only to L2 media, both for in-memory records and when
 * checking which sources it may be used with.
 */
using OblaRo.Models;

namespace OblaRo.Data;

public sealed class BatesNumberBeginsWithFilter(string batesNumber)
    : StringBeginsWithRecordFilter("BatesNumber", batesNumber)
{
    /// <inheritdoc />
    public override IRecordFilter Clone()
    {
        return new BatesNumberBeginsWithFilter(Value);
    }

    /// <inheritdoc />
    public override bool TryGetRecordValue(IRecord record, out string recordValue)
    {
        if (record is not IL2Media l2)
        {
            recordValue = string.Empty;
            return false;
        }

        // A null BatesNumber becomes an empty string, so the prefix test never receives null.
        recordValue = l2.BatesNumber ?? string.Empty;
        return true;
    }

    /// <inheritdoc />
    public override bool IsValidForSource(IRecordSource source)
    {
        return source.IsSourceForAnyType(MediaRecord.L2Types);
    }
}
