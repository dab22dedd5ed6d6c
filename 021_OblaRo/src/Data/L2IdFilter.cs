/*
 * Equality filter on L2Id for Limit records and L3 media; other records report no value and return
 * false.
 */
using OblaRo.Models;

namespace OblaRo.Data;

public sealed class L2IdFilter(int l2Id) : IntegerRecordFilter("L2Id", l2Id)
{
    /// <inheritdoc />
    public override IRecordFilter Clone()
    {
        return new L2IdFilter(Value);
    }

    /// <inheritdoc />
    public override bool TryGetRecordValue(IRecord record, out int recordValue)
    {
        switch (record)
        {
            // Limit is checked before IL3Media, so a record of both kinds reads its L2Id through
            // Limit.
            case Limit limit:
                {
                    recordValue = limit.L2Id;
                    return true;
                }
            case IL3Media l3:
                {
                    recordValue = l3.L2Id;
                    return true;
                }
            default:
                recordValue = 0;
                return false;
        }
    }

    /// <inheritdoc />
    public override bool IsValidForSource(IRecordSource source)
    {
        // The source must serve Limit or one of MediaRecord.L3Types.
        return source.IsSourceForAnyType(typeof(Limit), MediaRecord.L3Types);
    }
}
