/*
 * Equality filter on the L1Id field for transcripts and L2 media, the record types that carry an
 * L1Id in this switch.
 */
using OblaRo.Models;

namespace OblaRo.Data;

public sealed class L1IdFilter(int l1Id) : IntegerRecordFilter("L1Id", l1Id)
{
    /// <inheritdoc />
    public override IRecordFilter Clone()
    {
        return new L1IdFilter(Value);
    }

    /// <inheritdoc />
    public override bool TryGetRecordValue(IRecord record, out int recordValue)
    {
        switch (record)
        {
            // Transcript is tested before IL2Media, so a record of both kinds takes its value from
            // the Transcript case.
            case Transcript transcript:
                recordValue = transcript.L1Id;
                return true;
            case IL2Media l2:
                recordValue = l2.L1Id;
                return true;
            default:
                recordValue = default;
                return false;
        }
    }

    /// <inheritdoc />
    public override bool IsValidForSource(IRecordSource source)
    {
        return source.IsSourceForAnyType(typeof(Transcript), MediaRecord.L2Types);
    }
}
