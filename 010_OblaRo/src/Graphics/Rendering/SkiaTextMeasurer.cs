using OblaRo.Graphics.Text;
using OblaRo.Spatial;

using SkiaSharp;

namespace OblaRo.Graphics.Rendering;

/// <summary>Measures text with the same SkiaSharp font machinery that paints it.</summary>
/// <remarks>
/// <para>Pure SkiaSharp: <c>SKFont.DefaultTypeface</c> is a matched OS typeface (<c>SKTypeface.FromFamilyName(null)</c>),
/// so this allocates no GL or window resources and is safe on any thread without a GL context.</para>
/// <para>Skia's <c>Ascent</c> is negative (height above the baseline) and <c>Descent</c> positive, which is why the
/// block is translated by <c>-Ascent</c>.</para>
/// </remarks>
[ServiceRegistration(CreationPolicy.Application, typeof(ITextMeasurer))]
public sealed class SkiaTextMeasurer : ITextMeasurer
{
    /// <inheritdoc />
    public TextMeasure MeasureText(string text, TextFormat format)
    {
        // The font is built per call and disposed, so measurements keep no native state between
        // calls.
        using var font    = format.ToSKFont();
        var metrics       = font.Metrics;
        // Null or empty text gives zero advance but still the full line height.
        var advance       = string.IsNullOrEmpty(text) ? 0f : font.MeasureText(text);

        // Height is Descent - Ascent; for example, Ascent -12 and Descent 4 give 16, with the
        // baseline 12 down.
        return new TextMeasure(new Size(advance, metrics.Descent - metrics.Ascent),
                               -metrics.Ascent);
    }
}
