using OblaRo.Drawing;
using OblaRo.Media;

namespace OblaRo.Commands;

/// <summary>
/// Finds how far the lines of a scanned page lean. The dark pixels are projected onto rows along
/// each candidate angle; at the angle of the text lines the rows split sharply into lines and gaps,
/// so the profile with the largest jumps between neighbouring rows wins.
/// </summary>
public sealed class Deskewer
{
    /// <summary>
    /// The largest lean, in degrees either way, that is searched.
    /// </summary>
    public float MaxAngle { get; init; } = 15f;

    /// <summary>
    /// Pixels darker than this perceived brightness (0 to 1) count as ink.
    /// </summary>
    public float InkThreshold { get; init; } = 0.5f;

    /// <summary>
    /// Returns the lean of the page's lines in degrees clockwise: lines that fall to the right
    /// lean a positive angle. A blank page gives 0.
    /// </summary>
    public float GetSkewAngle(IImageMedia image)
    {
        Color[] pixels = [];
        var width = 0;
        var height = 0;
        image.Edit(context =>
        {
            width = context.Width;
            height = context.Height;
            pixels = context.GetAllPixels();
        });

        return GetSkewAngle(pixels, width, height);
    }

    /// <summary>
    /// Returns the lean of the lines in row-major pixels, in degrees clockwise.
    /// </summary>
    public float GetSkewAngle(IReadOnlyList<Color> pixels, int width, int height)
    {
        var ink = new List<(int X, int Y)>();
        for (var y = 0; y < height; y++)
        {
            for (var x = 0; x < width; x++)
            {
                if (pixels[y * width + x].GetPerceivedBrightness() < InkThreshold)
                {
                    ink.Add((x, y));
                }
            }
        }

        if (ink.Count == 0)
        {
            return 0f;
        }

        // A whole-degree pass finds the neighbourhood, a tenth-degree pass around it the angle.
        var coarse = FindBest(ink, width, height, -MaxAngle, MaxAngle, 1f);
        return FindBest(ink, width, height, Math.Max(-MaxAngle, coarse - 1f), Math.Min(MaxAngle, coarse + 1f), 0.1f);
    }

    private static float FindBest(List<(int X, int Y)> ink, int width, int height, float from, float to, float step)
    {
        var best = 0f;
        var bestScore = double.MinValue;
        var steps = (int)Math.Round((to - from) / step);
        for (var i = 0; i <= steps; i++)
        {
            var angle = from + i * step;
            var score = Score(ink, width, height, angle);
            // Ties keep the angle closest to level, so a page without lines stays unrotated.
            if (score > bestScore || (score == bestScore && Math.Abs(angle) < Math.Abs(best)))
            {
                best = angle;
                bestScore = score;
            }
        }

        return (float)Math.Round(best, 1);
    }

    /// <summary>
    /// Projects the ink along lines of the given lean and sums the squared differences between
    /// neighbouring rows.
    /// </summary>
    private static double Score(List<(int X, int Y)> ink, int width, int height, float angle)
    {
        var slope = Math.Tan(angle * Math.PI / 180.0);
        var shift = (int)Math.Ceiling(Math.Abs(slope) * width);
        var rows = new int[height + 2 * shift + 2];
        foreach (var (x, y) in ink)
        {
            // A point on a line that falls by `slope` per pixel lands in that line's row.
            rows[(int)Math.Round(y - x * slope) + shift + 1]++;
        }

        double score = 0;
        for (var r = 1; r < rows.Length; r++)
        {
            double d = rows[r] - rows[r - 1];
            score += d * d;
        }

        return score;
    }
}
