/*
 * Wraps one Comparison delegate as both the generic and non-generic comparer interfaces, so one
 * sorting rule can serve APIs that need either.
 */
using System.Diagnostics.CodeAnalysis;

namespace OblaRo.Comparers;

public class DelegatedComparer<T>(Comparison<T> comparison) : IComparer<T>, System.Collections.IComparer where T : class {
	public int Compare(T? x, T? y) => Comparison.Invoke(x, y);

	/// <summary>
	/// Any argument that is not a T is passed to the delegate as null.
	/// </summary>
	public int Compare(object? x, object? y) {
		return x is T tx && y is T ty ? Comparison.Invoke(tx, ty)
			: x is T xt ? Comparison.Invoke(xt, default)
			: y is T yt ? Comparison.Invoke(default, yt)
			: Comparison.Invoke(default, default);
	}

	public int GetHashCode([DisallowNull] T obj) => obj?.GetHashCode() ?? 0;

	public Func<T, T, int> Comparison { get; } = (x, y) => comparison.Invoke(x, y);
}
