using OblaRo.Models;

namespace OblaRo.Data;

/// <summary>
/// Tests the Flags field of L1 media for the flag's bit. With hasFlag false the match is inverted.
/// </summary>
public class L1FlagFilter(L1Flags flag, bool hasFlag = true) : IRecordFilter
{
    public virtual IRecordFilter Clone()
    {
        return new L1FlagFilter(Flag, HasFlag);
    }

    /// <inheritdoc />
    public bool IsMatch(IRecord record)
    {
        // Records that aren't L1 media never match, whatever HasFlag says.
        return TryGetRecordValue(record, out bool recordValue) && recordValue == HasFlag;
    }

    public virtual bool IsValidForSource(IRecordSource source)
    {
        return source.GetType().IsGenericType && source.GetType().GetGenericTypeDefinition() == typeof(L1MediaSource<>);
    }

    public bool TryGetRecordValue(IRecord record, out bool recordValue)
    {
        if (record is IL1Media media)
        {
            recordValue = (media.Flags & Flag) == Flag;
            return true;
        }

        recordValue = false;
        return false;
    }

    /// <inheritdoc />
    public string ToDataExpression(IDataExpressionProvider exp)
    {
        // Tests the flag's bit alone, as TryGetRecordValue does. For example, flag value 4 with
        // HasFlag false gives "(Flags & 4)=0".
        return exp.FilterNumericBitFlag("Flags", (int)Flag, HasFlag);
    }

    public bool ExcludesAllRecords => false;

    public bool HasFlag { get; set; } = hasFlag;

    public L1Flags Flag { get; set; } = flag;
}
