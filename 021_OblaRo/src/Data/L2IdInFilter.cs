/*
 * Matches Limit records and L3 media whose L2Id is in a given set of integers.
 */
using OblaRo.Models;

namespace OblaRo.Data;

public sealed class L2IdInFilter : IntegerInRecordFilter
{
    /// <summary>
    /// The parameterless form passes an empty array, which matches no record in memory because
    /// IsValueMatch is Values.Contains.
    /// </summary>
    public L2IdInFilter()
        : this([])
    {
    }

    public L2IdInFilter(params int[] l2Ids)
        : base("L2Id", l2Ids)
    {
    }

    /// <inheritdoc />
    public override IRecordFilter Clone()
    {
        // ToArray gives the clone its own array.
        return new L2IdInFilter(Values.ToArray());
    }

    /// <inheritdoc />
    public override bool TryGetRecordValue(IRecord record, out int recordValue)
    {
        switch (record)
        {
            // Limit is tested first and L3 media next; anything else yields 0 with false.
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
        return source.IsSourceForAnyType(typeof(Limit), MediaRecord.L3Types);
    }
}
