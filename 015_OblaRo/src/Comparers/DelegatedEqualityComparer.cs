/*
 * Adapts a delegate into an equality comparer; a three-way Comparison counts as equal when it
 * returns zero. Hashing ignores the delegate and uses the object's own hash.
 */
using System.Diagnostics.CodeAnalysis;

namespace OblaRo.Comparers;

public class DelegatedEqualityComparer<T> : IEqualityComparer<T> {
	public DelegatedEqualityComparer(Func<T, T, bool> comparison) => Comparison = comparison;

	public DelegatedEqualityComparer(Comparison<T> comparison) => Comparison = (x, y) => comparison.Invoke(x, y) == 0;

	public bool Equals(T? x, T? y) => Comparison.Invoke(x, y);

	public int GetHashCode([DisallowNull] T obj) => obj?.GetHashCode() ?? 0;

	public Func<T, T, bool> Comparison { get; }
}
