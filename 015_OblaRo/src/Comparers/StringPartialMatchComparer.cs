/*
 * Compares strings under PartialMatchCriteria flags: optional punctuation stripping and case
 * folding, an ordinal comparison, then containment or prefix tests that can turn a mismatch into a
 * match. The static Compare holds all the logic; instances and the base class reach it with fixed
 * criteria, and the static properties are ready-made shared comparers.
 */
namespace OblaRo.Comparers;

public class StringPartialMatchComparer : StringPartialMatchComparerBase {
	public StringPartialMatchComparer(PartialMatchCriteria criteria = PartialMatchCriteria.Exact) : base(criteria) { }

	public static StringPartialMatchComparer IgnoreCase { get; } = new(PartialMatchCriteria.IgnoreCase);
	public static StringPartialMatchComparer XContainsY { get; } = new(PartialMatchCriteria.IgnoreCase | PartialMatchCriteria.XContainsY);
	public static StringPartialMatchComparer XBeginsWithY { get; } = new(PartialMatchCriteria.IgnoreCase | PartialMatchCriteria.XBeginsWithY);
	public static StringPartialMatchComparer XBeginsWithYCaseSensitive { get; } = new(PartialMatchCriteria.XBeginsWithY);

	public static bool Equals(string? x, string? y, PartialMatchCriteria criteria = PartialMatchCriteria.Exact) => Compare(x, y, criteria) == 0;

	public static int Compare(string? x, string? y, PartialMatchCriteria criteria) {
		var ignoreCase = criteria.HasFlag(PartialMatchCriteria.IgnoreCase);
		var ignorePunctuation = criteria.HasFlag(PartialMatchCriteria.IgnorePunctuation);
		// True when any flag inside PartialMatchMask is set.
		var partialMatches = (criteria & PartialMatchCriteria.PartialMatchMask) != 0;
		if (ignorePunctuation) {
			x = StripPunctuation(x);
			y = StripPunctuation(y);
		}
		var compareResult = ignoreCase ? StringComparer.OrdinalIgnoreCase.Compare(x, y) : StringComparer.Ordinal.Compare(x, y);
		// Exact matches, a null on either side, or no partial flags all return the ordinal result
		// unchanged.
		if (compareResult == 0 || x == null || y == null || !partialMatches) { return compareResult; }
		var stringComparison = ignoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
		// Example: IgnoreCase|XContainsY with x "Hello World" and y "world" fails the ordinal test
		// but matches here, giving 0; if every test fails, the ordinal sign is returned.
		if ((criteria & PartialMatchCriteria.XContainsY) != 0 && x.Contains(y, stringComparison)) { return 0; }
		if ((criteria & PartialMatchCriteria.YContainsX) != 0 && y.Contains(x, stringComparison)) { return 0; }
		if ((criteria & PartialMatchCriteria.XBeginsWithY) != 0 && x.StartsWith(y, stringComparison)) { return 0; }
		if ((criteria & PartialMatchCriteria.YBeginsWithX) != 0 && y.StartsWith(x, stringComparison)) { return 0; }
		return compareResult;
	}

	/// <summary>
	/// Drops every character that is not a letter or digit, spaces included: "a-b c" becomes "abc".
	/// </summary>
	public static string? StripPunctuation(string? str) => str != null ? string.Join("", str.Select(c => char.IsLetterOrDigit(c) ? c.ToString() : "")) : null;
}
