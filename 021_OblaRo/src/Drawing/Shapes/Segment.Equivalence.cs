using OblaRo.Spatial;

namespace OblaRo.Drawing.Shapes;

public partial struct Segment
{
    /// <summary>
    /// Equivalent when both ends are, in the same order: a reversed segment is not equivalent.
    /// </summary>
    public readonly bool IsEquivalent(object? other, Tolerance tolerance) =>
        other is Segment segment && Begin.IsEquivalent(segment.Begin, tolerance) && End.IsEquivalent(segment.End, tolerance);

    public static bool Equals(Segment x, Segment y) => x.Begin == y.Begin && x.End == y.End;

    public override readonly int GetHashCode() => HashCode.Combine(Begin, End);
}
