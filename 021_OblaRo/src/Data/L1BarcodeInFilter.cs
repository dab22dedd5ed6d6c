/*
 * Matches L1 media whose ID is in a list of barcodes, given either as strings or as MediaId values
 * converted with ToString.
 */
using OblaRo.Extensions;
using OblaRo.Models;

namespace OblaRo.Data;

public sealed class L1BarcodeInFilter : StringInRecordFilter
{
    public L1BarcodeInFilter(params string[] l1Barcodes)
        : base("ID", l1Barcodes)
    {
    }

    public L1BarcodeInFilter(params MediaId[] l1Barcodes)
        : base("ID", l1Barcodes.SelectToArray(b => b.ToString()))
    {
    }

    /// <inheritdoc />
    public override IRecordFilter Clone()
    {
        // Clone copies Values into a new array, so the two filters share no array.
        return new L1BarcodeInFilter(Values.ToArray());
    }

    /// <inheritdoc />
    public override bool TryGetRecordValue(IRecord record, out string recordValue)
    {
        if (record is not IL1Media l1)
        {
            recordValue = string.Empty;
            return false;
        }

        recordValue = l1.Id ?? string.Empty;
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
