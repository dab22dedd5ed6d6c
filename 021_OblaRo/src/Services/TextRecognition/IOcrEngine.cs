using OblaRo.Media;

namespace OblaRo.Services.TextRecognition;

/// <summary>
/// Recognizes the text in an image at word granularity.
/// </summary>
public interface IOcrEngine
{
    /// <summary>
    /// Gets a value indicating whether the engine's underlying capability is loadable on
    /// this system, so its absence never surfaces as a crash.
    /// </summary>
    bool IsAvailable { get; }

    /// <summary>
    /// Gets a short explanation of why <see cref="IsAvailable" /> is false, shown in place
    /// of the capability's UI; <c>null</c> when it's available.
    /// </summary>
    string? UnavailableReason { get; }

    /// <summary>
    /// Recognizes the text in <paramref name="raster" />, returning words with
    /// in-raster coordinates. Word order within a line is best-effort only.
    /// </summary>
    OcrResult Recognize(Raster raster, CancellationToken ct);

    /// <summary>
    /// Runs one recognition ahead of time so a later <see cref="Recognize" /> is
    /// fast. Implementations that do not support warming have nothing to gain
    /// and may return immediately.
    /// </summary>
    void WarmUp(CancellationToken ct) { }
}

/// <summary>
/// A single recognized word and its location.
/// </summary>
/// <param name="Text">The recognized text of the word.</param>
/// <param name="Box">The word's bounds (origin top-left).</param>
/// <param name="Confidence">A score from 0 (no confidence) to 1 (certain).</param>
/// <param name="Line">An engine-assigned line number; -1 when unknown.</param>
public sealed record OcrWord(string Text, NormalizedBox Box, double Confidence, int Line = -1);

/// <summary>
/// The words recognized in one raster, in whatever order the engine produced
/// them (line grouping is best-effort).
/// </summary>
public sealed record OcrResult(IReadOnlyList<OcrWord> Words, int RasterWidth, int RasterHeight);

/// <summary>
/// The searchable text of one PDF page, with a box per word.
/// </summary>
/// <param name="PageNumber">The 1-based page number.</param>
/// <param name="Width">The page width, before rotation.</param>
/// <param name="Height">The page height, before rotation.</param>
/// <param name="Rotation">The page's intrinsic rotation in degrees: 0, 90, 180, or 270.</param>
/// <param name="Words">The page's words, before rotation.</param>
/// <param name="Boxes">One box per word, normalized and top-down, before rotation.</param>
/// <param name="UnmappedGlyphs">Glyphs that had no Unicode mapping and were skipped.</param>
public sealed record PdfPageText(
    int PageNumber,
    double Width,
    double Height,
    int Rotation,
    IReadOnlyList<string> Words,
    IReadOnlyList<NormalizedBox> Boxes,
    int UnmappedGlyphs);

/// <summary>
/// A rectangle in normalized rasterized-page space, origin top-left, where
/// (0,0) is the top-left of the page and (1,1) is the bottom-right.
/// Independent of any particular raster size.
/// </summary>
/// <param name="X">The left edge, 0..1 of the page width.</param>
/// <param name="Y">The top edge, 0..1 of the page height.</param>
/// <param name="Width">The width, 0..1 of the page width.</param>
/// <param name="Height">The height, 0..1 of the page height.</param>
public readonly record struct NormalizedBox(float X, float Y, float Width, float Height)
{
    /// <summary>
    /// Gets the right edge (<see cref="X" /> + <see cref="Width" />).
    /// </summary>
    public float Right => X + Width;

    /// <summary>
    /// Gets the bottom edge (<see cref="Y" /> + <see cref="Height" />).
    /// </summary>
    public float Bottom => Y + Height;

    /// <summary>
    /// Gets the horizontal midpoint.
    /// </summary>
    public float CenterX => X + Width / 2f;

    /// <summary>
    /// Gets the vertical midpoint.
    /// </summary>
    public float CenterY => Y + Height / 2f;

    /// <summary>
    /// Unions this box with another and returns the bounding box.
    /// </summary>
    /// <param name="other">The other box to union with (same normalized space).</param>
    /// <returns>The smallest box containing both.</returns>
    public NormalizedBox Union(NormalizedBox other)
    {
        // Example: (0.1, 0.2, 0.3, 0.1) with (0.5, 0.1, 0.2, 0.2) gives left 0.1, top 0.1, right
        // 0.7 and bottom 0.3, so the result is (0.1, 0.1, 0.6, 0.2).
        var x = Math.Min(X, other.X);
        var y = Math.Min(Y, other.Y);
        return new NormalizedBox(x, y, Math.Max(Right, other.Right) - x, Math.Max(Bottom, other.Bottom) - y);
    }

    /// <summary>
    /// Clamps the box so its left/top edges are inside [0,1] and its width/height keep
    /// it inside the page.
    /// </summary>
    /// <returns>The box, forced into [0,1] on each axis.</returns>
    public NormalizedBox Clamp()
    {
        // Only the edges are clamped here. The sizes are bounded next, against these clamped edges
        // rather than the original ones.
        var x = Math.Clamp(X, 0f, 1f);
        var y = Math.Clamp(Y, 0f, 1f);
        // Each size is capped to the room left after its clamped edge: X 0.9 with Width 0.3 gives
        // width 0.1. A negative edge is raised to 0 without shortening the size, so X -0.2 with
        // Width 0.5 becomes 0 to 0.5.
        return new NormalizedBox(x, y, Math.Clamp(Width, 0f, 1f - x), Math.Clamp(Height, 0f, 1f - y));
    }

    /// <summary>
    /// Rotates this normalized page-space box <paramref name="degrees" /> clockwise,
    /// about the page centre, into the visually-upright space.
    /// </summary>
    /// <param name="degrees">Clockwise rotation in degrees — 0, 90, 180, or 270.</param>
    /// <returns>The box in the rotated, visually-upright space; <c>this</c> when <paramref name="degrees" /> is 0 or not a right angle.</returns>
    public NormalizedBox Rotate(int degrees)
    {
        // Any whole angle is folded into 0..359, so -90 acts as 270 and 450 as 90. Anything else,
        // such as 45, returns the box unchanged.
        var normalized = ((degrees % 360) + 360) % 360;
        // A quarter turn swaps width and height. Box (0.1, 0.2, 0.3, 0.1) becomes (0.7, 0.1, 0.1,
        // 0.3) at 90, (0.6, 0.7, 0.3, 0.1) at 180 and (0.2, 0.6, 0.1, 0.3) at 270.
        return normalized switch
        {
            90 => new NormalizedBox(1f - Bottom, X, Height, Width),
            180 => new NormalizedBox(1f - Right, 1f - Bottom, Width, Height),
            270 => new NormalizedBox(Y, 1f - Right, Height, Width),
            _ => this,
        };
    }
}
