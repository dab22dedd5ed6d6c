/*
 * Holds the criteria and passes comparison to the static StringPartialMatchComparer.Compare; the
 * object overload compares ToString results, with null passed on as null.
 */
namespace OblaRo.Comparers;

public class StringPartialMatchComparerBase(PartialMatchCriteria criteria = PartialMatchCriteria.Exact) : IPartialMatchComparer<string> {
	public virtual int Compare(string? x, string? y) => StringPartialMatchComparer.Compare(x, y, PartialMatchCriteria);

	public int Compare(object? x, object? y) => Compare(x?.ToString(), y?.ToString());

	public PartialMatchCriteria PartialMatchCriteria { get; } = criteria;
}
