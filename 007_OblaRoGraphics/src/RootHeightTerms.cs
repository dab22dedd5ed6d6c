/*
 * Immutable float rectangle with value equality, plus an all-zero instance.
 */
namespace OblaRo.Graphics;

public readonly record struct RootHeightTerms(
    float X,
    float Y,
    float Width,
    float Height)
{
    public static readonly RootHeightTerms Zero = new(0, 0, 0, 0);

    /// <summary>
    /// Exact float comparison, so negative zero also counts as zero.
    /// </summary>
    public bool IsZero => X == 0 && Y == 0 && Width == 0 && Height == 0;
}
