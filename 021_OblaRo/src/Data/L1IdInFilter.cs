/*
 * Matches transcripts and L2 media whose L1Id is one of a set of integers.
 */
using OblaRo.Models;

namespace OblaRo.Data;

public sealed class L1IdInFilter : IntegerInRecordFilter
{
    /// <summary>
    /// With no ids, the Values.Contains test in IntegerInRecordFilter matches no record in memory.
    /// </summary>
    public L1IdInFilter()
        : this([])
    {
    }

    public L1IdInFilter(params int[] l1Ids)
        : base("L1Id", l1Ids)
    {
    }

    /// <inheritdoc />
    public override IRecordFilter Clone()
    {
        // The clone gets a new array made from Values.
        return new L1IdInFilter(Values.ToArray());
    }

    /// <inheritdoc />
    public override bool TryGetRecordValue(IRecord record, out int recordValue)
    {
        switch (record)
        {
            // Transcript takes precedence over IL2Media when a record is both.
            case Transcript transcript:
                recordValue = transcript.L1Id;
                return true;
            case IL2Media l2:
                recordValue = l2.L1Id;
                return true;
            default:
                recordValue = 0;
                return false;
        }
    }

    /// <inheritdoc />
    public override bool IsValidForSource(IRecordSource source)
    {
        return source.IsSourceForAnyType(typeof(Transcript), MediaRecord.L2Types);
    }
}
