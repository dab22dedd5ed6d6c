using System.Diagnostics.CodeAnalysis;
using OblaRo.Extensions;

namespace OblaRo.Comparers;

public class EquivalenceComparer<T> : IEqualityComparer<T> {
	public static EquivalenceComparer<T> Default { get; } = new();

	public EquivalenceComparer() : this(Tolerance.DefaultOffset) { }

	public EquivalenceComparer(Tolerance tolerance) => Tolerance = tolerance;

	/// <summary>
	/// Returns whether the two instances are equal.
	///
	/// First tries using Extensions.EquivalenceExtensions.TryCheckEquivalence, with this comparer's Tolerance, to check for equivalence.
	///
	/// If TryCheckEquivalence fails for any reason, falls back to running EqualityComparer&lt;T&gt;.Default.Equals, 
	/// which uses the mandatory (strict) IEquatable interface.
	/// </summary>
	/// <param name="x">The left value to be compared.</param>
	/// <param name="y">The right value to be compared.</param>
	/// <returns><c>true</c> if the values are equal; otherwise <c>false</c>.</returns>
	public bool Equals(T? x, T? y) => EquivalenceExtensions.TryCheckEquivalence(x, y, Tolerance, out var equal) ? equal : EqualityComparer<T>.Default.Equals(x, y);

	/// <summary>
	/// Values inside the tolerance can hash differently, so equivalent items may not meet in hashed
	/// collections.
	/// </summary>
	public int GetHashCode([DisallowNull] T obj) => obj?.GetHashCode() ?? 0;

	public Tolerance Tolerance { get; }
}
