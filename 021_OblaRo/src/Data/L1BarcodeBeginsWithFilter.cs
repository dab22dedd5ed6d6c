/*
 * Prefix filter on the ID field of L1 media. A record that is not IL1Media gives an empty value
 * with a false result, and a null Id is read as empty.
 */
using OblaRo.Models;

namespace OblaRo.Data;

public sealed class L1BarcodeBeginsWithFilter(string l1Barcode) : StringBeginsWithRecordFilter("ID", l1Barcode)
{
    /// <inheritdoc />
    public override IRecordFilter Clone()
    {
        return new L1BarcodeBeginsWithFilter(Value);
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
        // Usable only with sources for the L1 media types.
        return source.IsSourceForAnyType(MediaRecord.L1Types);
    }
}
