/*
 * Selects Limit records whose L3Id is in a list, testing membership in memory and through the
 * provider's any-of expression.
 */
using OblaRo.Models;

namespace OblaRo.Data;

public sealed class LimitL3Filter : IRecordFilter
{
    public List<int> L3Ids { get; } = [];

    public LimitL3Filter(int l3Id)
    {
        L3Ids.Add(l3Id);
    }

    public LimitL3Filter(IReadOnlyList<int> l3Ids)
    {
        L3Ids.AddRange(l3Ids);
    }

    /// <inheritdoc />
    public IRecordFilter Clone()
    {
        // The spread builds a new collection, so the clone's list is independent of this one.
        return new LimitL3Filter([.. L3Ids]);
    }

    /// <inheritdoc />
    public bool IsMatch(IRecord record)
    {
        if (record is not Limit item)
            return false;

        return L3Ids.Contains(item.L3Id);
    }

    /// <inheritdoc />
    public string ToDataExpression(IDataExpressionProvider exp)
    {
        return exp.FilterNumericEqualsAny("L3Id", L3Ids);
    }

    /// <inheritdoc />
    public bool IsValidForSource(IRecordSource source)
    {
        if (source == null) return false;
        return source.IsSourceForType<Limit>();
    }

    /// <inheritdoc />
    public bool ExcludesAllRecords => L3Ids.Count == 0;
}
