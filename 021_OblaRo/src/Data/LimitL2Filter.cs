/*
 * Selects Limit records whose L2Id is in a list and whose L3Id is 0, applying both conditions in
 * memory and in the data expression.
 */
using OblaRo.Models;

namespace OblaRo.Data;

public sealed class LimitL2Filter : IRecordFilter
{
    public List<int> L2Ids { get; } = [];

    public LimitL2Filter(int l2Id)
    {
        L2Ids.Add(l2Id);
    }

    public LimitL2Filter(IReadOnlyList<int> l2Ids)
    {
        // AddRange copies the ids, so later changes to the caller's list do not reach this filter.
        L2Ids.AddRange(l2Ids);
    }

    /// <inheritdoc />
    public IRecordFilter Clone()
    {
        return new LimitL2Filter([.. L2Ids]);
    }

    /// <inheritdoc />
    public bool IsMatch(IRecord record)
    {
        if (record is not Limit item)
            return false;

        // Both checks must hold; a Limit with L3Id 5 fails even when its L2Id is listed.
        return L2Ids.Contains(item.L2Id) && item.L3Id == 0;
    }

    /// <inheritdoc />
    public string ToDataExpression(IDataExpressionProvider exp)
    {
        return $"{exp.FilterNumericEqualsAny("L2Id", L2Ids)} AND L3Id=0";
    }

    /// <inheritdoc />
    public bool IsValidForSource(IRecordSource source)
    {
        if (source == null) return false;
        return source.IsSourceForType<Limit>();
    }

    public bool ExcludesAllRecords => false;
}
