/*
 * Equality filter on the ID field of L1 media. It can be built from a raw barcode string or from a
 * MediaId, whose Id property supplies the string.
 */
using OblaRo.Models;

namespace OblaRo.Data;

public sealed class L1BarcodeFilter : StringRecordFilter
{
    public L1BarcodeFilter(MediaId id)
        : base("ID", id.Id)
    {
    }

    public L1BarcodeFilter(string l1Barcode)
        : base("ID", l1Barcode)
    {
    }

    /// <inheritdoc />
    public override IRecordFilter Clone()
    {
        return new L1BarcodeFilter(Value);
    }
		
    /// <inheritdoc />
    public override bool TryGetRecordValue(IRecord record, out string recordValue)
    {
        if (record is not IL1Media l1)
        {
            // A non-L1 record yields null and false; an L1 record's Id is returned unchanged,
            // whatever it holds.
            recordValue = null!;
            return false;
        }

        recordValue = l1.Id;
        return true;
    }

    /// <inheritdoc />
    public override bool IsValidForSource(IRecordSource source)
    {
        return source.IsSourceForAnyType(MediaRecord.L1Types);
    }

    /// <inheritdoc />
    public override IComparer<string> Comparer => Comparers.IdComparer.Default;
}
