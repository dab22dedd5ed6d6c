using System.Numerics;

namespace OblaRo.Media;

/// <summary>
/// Where within a pixel each refinement frame samples. Sixteen offsets from the quasi-random (Halton 2,3) sequence, all within
/// ±0.5 pixel of centre: averaged, they estimate the pixel's <em>area</em> coverage rather than its centre sample, which is what
/// evens an edge out over time instead of flickering on and off as the camera turns.
/// </summary>
/// <remarks>
/// Pure, so the sequence is testable without a GL context.
/// </remarks>
internal static class ModelJitter
{
    /// <summary>The cycle length.</summary>
    public const int FrameCount = 16;

    /// <summary>
    /// Frames outside 0 to 15 clamp to the ends rather than wrapping.
    /// </summary>
    public static Vector2 Offset(int frame) => s_sequence[Math.Clamp(frame, 0, FrameCount - 1)];

    /// <summary>
    /// A copy is returned so callers cannot alter the shared sequence.
    /// </summary>
    public static Vector2[] Sequence => (Vector2[])s_sequence.Clone();

    private static readonly Vector2[] s_sequence = Build();

    private static Vector2[] Build()
    {
        var sequence = new Vector2[FrameCount];
        // Frame 0 stays on the pixel centre.
        sequence[0] = Vector2.Zero;
        for (int i = 1; i < FrameCount; i++)
        {
            // The sequence starts at index 1, because Halton(0) is 0 and would repeat frame 0's
            // centre. Example: frame 1 is (0.5 - 0.5, 1/3 - 0.5), which is (0, -0.1667).
            sequence[i] = new Vector2(Halton(i, 2) - 0.5f, Halton(i, 3) - 0.5f);
        }
        return sequence;
    }

    private static float Halton(int index, int radix)
    {
        float value = 0f, units = 1f / radix;
        // Each base-radix digit of index is mirrored behind the radix point. Example: 3 in base 2
        // is 11, which gives 0.11₂, or 0.75.
        for (int i = index; i > 0; i /= radix)
        {
            value += units * (i % radix);
            units /= radix;
        }
        return value;
    }
}
