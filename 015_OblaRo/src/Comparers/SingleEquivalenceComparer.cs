/*
 * Float form of the equivalence comparer, with its own shared Default at the default tolerance.
 */
namespace OblaRo.Comparers;

public class SingleEquivalenceComparer : EquivalenceComparer<float> {
	public SingleEquivalenceComparer() { }

	public SingleEquivalenceComparer(Tolerance tolerance) : base(tolerance) { }

	public static SingleEquivalenceComparer Default { get; } = new SingleEquivalenceComparer();
}
