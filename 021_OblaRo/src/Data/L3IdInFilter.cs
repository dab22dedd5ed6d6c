/*
 * Matches Limit records and L4 media whose L3Id is one of a set of integers, for sources of Limit
 * or L4 media types.
 */
using OblaRo.Models;

namespace OblaRo.Data;

public sealed class L3IdInFilter : IntegerInRecordFilter
{
    /// <summary>
    /// With the empty array this constructor passes, no record value is contained in Values, so
    /// nothing matches in memory.
    /// </summary>
    public L3IdInFilter()
        : this([])
    {
    }

    public L3IdInFilter(params int[] l3Ids)
        : base("L3Id", l3Ids)
    {
    }

    /// <inheritdoc />
    public override IRecordFilter Clone()
    {
        return new L3IdInFilter(Values.ToArray());
    }

    /// <inheritdoc />
    public override bool TryGetRecordValue(IRecord record, out int recordValue)
    {
        switch (record)
        {
            // Limit precedes IL4Media, so a record of both kinds reads Limit.L3Id.
            case Limit limit:
                {
                    recordValue = limit.L3Id;
                    return true;
                }
            case IL4Media l4:
                {
                    recordValue = l4.L3Id;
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
        return source.IsSourceForAnyType(typeof(Limit), MediaRecord.L4Types);
    }
}
