/*
 * Substring filter on BatesNumber limited to L2 media; for a record of any other type,
 * TryGetRecordValue returns false with an empty value.
 */
using OblaRo.Models;

namespace OblaRo.Data;

public sealed class BatesNumberContainsFilter(string batesNumber) : StringContainsRecordFilter("BatesNumber", batesNumber)
{
    /// <inheritdoc />
    public override IRecordFilter Clone()
    {
        return new BatesNumberContainsFilter(Value);
    }

    /// <inheritdoc />
    public override bool TryGetRecordValue(IRecord record, out string recordValue)
    {
        if (record is not IL2Media l2)
        {
            recordValue = string.Empty;
            return false;
        }

        // Null is replaced by an empty string before the substring test.
        recordValue = l2.BatesNumber ?? string.Empty;
        return true;
    }

    /// <inheritdoc />
    public override bool IsValidForSource(IRecordSource source)
    {
        return source.IsSourceForAnyType(MediaRecord.L2Types);
    }
}
