/*
 * Equality filter on the BarcodeId field for L2, L3 and L4 media. The in-memory value comes from
 * whichever of those interfaces the record implements, and IntegerInequalityRecordFilter compares
 * it using EqualTo.
 */
using OblaRo.Models;

namespace OblaRo.Data;

public sealed class BarcodeIdFilter(int barcodeId) : IntegerRecordFilter("BarcodeId", barcodeId)
{
    /// <inheritdoc />
    public override IRecordFilter Clone()
    {
        return new BarcodeIdFilter(Value);
    }

    /// <inheritdoc />
    public override bool TryGetRecordValue(IRecord record, out int recordValue)
    {
        // Cases are tried in order, so a record that implements more than one media interface
        // takes its value from the first case that matches.
        switch (record)
        {
            case IL2Media l2:
                {
                    recordValue = l2.BarcodeId;
                    return true;
                }
            case IL3Media l3:
                {
                    recordValue = l3.BarcodeId;
                    return true;
                }
            case IL4Media l4:
                {
                    recordValue = l4.BarcodeId;
                    return true;
                }
            default:
                {
                    recordValue = 0;
                    return false;
                }
        }
    }

    /// <inheritdoc />
    public override bool IsValidForSource(IRecordSource source)
    {
        return source.IsSourceForAnyType(MediaRecord.ChildTypes);
    }
}
