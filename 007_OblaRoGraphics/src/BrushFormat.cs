using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Globalization;
using System.Text;
using OblaRo;
using OblaRo.Spatial;

namespace OblaRo.Graphics;

/// <summary>
/// Formats and parses <see cref="Brush"/> to and from their authored string form, so every caller
/// shares one set of rules instead of re-implementing string parsing.
///
/// <para>Syntax:</para>
/// <list type="bullet">
///   <item><description>Any <see cref="Color.TryParse(string, out Color)"/> form yields a <see cref="Brush.SolidColor"/>.</description></item>
///   <item><description><c>none</c> yields <see cref="Brush.Empty.Instance"/>.</description></item>
///   <item><description><c>linear-gradient(color [offset%], color [offset%], ...)</c> yields a <see cref="Brush.LinearGradient"/>. Stops without an explicit offset space evenly from 0 to 1.</description></item>
///   <item><description><c>linear-gradient(x,y x,y; color offset%, color offset%, ...)</c> — explicit start/end points before the <c>;</c> yield a <see cref="Brush.LinearGradient"/> with non-default <see cref="Brush.LinearGradient.Begin"/>/<see cref="Brush.LinearGradient.End"/>. Without them the gradient stays vertical (top-to-bottom), its default.</description></item>
/// </list>
///
/// <para>Parsing never throws; an unrecognized string yields <c>false</c> from <see cref="TryParse"/>.</para>
/// </summary>
public static class BrushFormat
{
  /// <summary>Canonical lowercase function prefix for linear-gradient syntax.</summary>
  private const string LinearPrefix = "linear-gradient(";

  /// <summary>Canonical lowercase <c>none</c> token; parsed case-insensitively.</summary>
  private const string None = "none";

  /// <summary>
  /// The default start point for a vertical gradient: a <see cref="Brush.LinearGradient"/> with
  /// no explicit geometry paints this way, and <see cref="Format"/> omits the geometry when it matches.
  /// </summary>
  private static readonly Point DefaultBegin = new Point(0f, 0f);

  /// <summary>The default end point for a vertical gradient; see <see cref="DefaultBegin"/>.</summary>
  private static readonly Point DefaultEnd = new Point(0f, 1f);

  /// <summary>
  /// The authored string for <paramref name="brush"/>, or <c>null</c> when the kind is unknown to this
  /// runtime.
  /// A gradient whose geometry is the vertical default omits it (<c>linear-gradient(#FF7F00, #7F3F00
  /// 100%)</c>); only a specific direction is spelled out before the <c>;</c>.
  /// </summary>
  public static string? Format(Brush? brush)
  {
    if (brush is null)
    {
      return null;
    }

    if (brush is Brush.SolidColor solid)
    {
      return solid.Color.ToString();
    }

    if (brush is Brush.Empty)
    {
      return None;
    }

    if (brush is Brush.LinearGradient gradient)
    {
      StringBuilder builder = new StringBuilder(LinearPrefix);
      // Compared with a 0.0001 tolerance, so a direction that only drifts by float rounding from
      // the vertical default still round-trips without the geometry prefix.
      if (!IsSame(gradient.Begin, DefaultBegin) || !IsSame(gradient.End, DefaultEnd))
      {
        builder.Append(FormatPoint(gradient.Begin)).Append(' ').Append(FormatPoint(gradient.End)).Append("; ");
      }

      for (int i = 0; i < gradient.Stops.Length; i++)
      {
        if (i > 0)
        {
          builder.Append(", ");
        }

        Brush.LinearGradient.Stop stop = gradient.Stops[i];
        // Every stop is written with an explicit offset, even one that was spaced evenly on
        // parsing, so formatting and re-parsing keeps the same stop positions.
        builder.Append(stop.Color.ToString()).Append(' ').Append(FormatFloat(stop.Offset));
      }

      return builder.Append(')').ToString();
    }

    return null;
  }

  /// <summary>Parses the authored form back to a <see cref="Brush"/>; throws <see cref="FormatException"/> when the text is not a brush.</summary>
  public static Brush Parse(string text)
  {
    if (!TryParse(text, out Brush brush))
    {
      throw new FormatException($"'{text}' is not a brush.");
    }

    return brush;
  }

  /// <summary>Parses the authored form; never throws, returns <c>false</c> for an unrecognized string.</summary>
  public static bool TryParse(string? text, out Brush brush)
  {
    brush = null!;
    string? trimmed = text?.Trim();
    if (string.IsNullOrEmpty(trimmed))
    {
      return false;
    }

    if (string.Equals(trimmed, None, StringComparison.OrdinalIgnoreCase))
    {
      brush = Brush.Empty.Instance;
      return true;
    }

    // Checked before Color.TryParse, so gradient text is never tried as a colour.
    if (trimmed.StartsWith(LinearPrefix, StringComparison.OrdinalIgnoreCase))
    {
      return TryParseLinear(trimmed, out brush);
    }

    if (Color.TryParse(trimmed, out Color color))
    {
      brush = new Brush.SolidColor(color, null);
      return true;
    }

    return false;
  }

  private static bool TryParseLinear(string t, out Brush brush)
  {
    brush = null!;
    if (!t.EndsWith(')'))
    {
      return false;
    }

    // Drops the prefix and the closing paren already checked above; for "linear-gradient(#fff,
    // #000)" this leaves "#fff, #000".
    string inner = t.Substring(LinearPrefix.Length, t.Length - LinearPrefix.Length - 1);

    // Explicit geometry sits before a `;` — `x1,y1 x2,y2; stops`. Without it the gradient stays
    // vertical (top-to-bottom).
    Point begin = DefaultBegin;
    Point end = DefaultEnd;
    // Only the first ';' splits geometry from stops; a second one stays in the stop text and makes
    // its colour fail to parse.
    int semicolon = inner.IndexOf(';');
    if (semicolon >= 0)
    {
      // Points are split on whitespace, so each point keeps its "x,y" comma and is parsed by
      // TryParsePoint; "0,0 1,0" gives two tokens.
      string[] points = inner.Substring(0, semicolon).Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
      if (points.Length != 2 || !TryParsePoint(points[0], out begin) || !TryParsePoint(points[1], out end))
      {
        return false;
      }

      inner = inner.Substring(semicolon + 1);
    }

    // Empty entries are removed, so a trailing or doubled comma is skipped rather than failing,
    // and "linear-gradient()" yields no parts and fails.
    string[] parts = inner.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
    if (parts.Length == 0)
    {
      return false;
    }

    List<Color> colors = new List<Color>(parts.Length);
    List<float?> offsets = new List<float?>(parts.Length);
    foreach (string part in parts)
    {
      // Each stop is "color" or "color offset"; a third token fails the whole parse.
      string[] tokens = part.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
      if (tokens.Length is < 1 or > 2 || !Color.TryParse(tokens[0], out Color color))
      {
        return false;
      }

      float? offset = null;
      if (tokens.Length == 2)
      {
        if (!TryParseOffset(tokens[1], out float parsed))
        {
          return false;
        }

        offset = parsed;
      }

      colors.Add(color);
      offsets.Add(offset);
    }

    ImmutableArray<Brush.LinearGradient.Stop>.Builder stops = ImmutableArray.CreateBuilder<Brush.LinearGradient.Stop>(colors.Count);
    for (int i = 0; i < colors.Count; i++)
    {
      float? offset = offsets[i];
      // Missing offsets are spaced by position among all stops, ignoring explicit ones: with three
      // stops and none given, they resolve to 0, 0.5 and 1; a single stop resolves to 0.
      float resolved = offset ?? (colors.Count == 1 ? 0f : i / (float)(colors.Count - 1));
      stops.Add(new Brush.LinearGradient.Stop(colors[i], resolved));
    }

    // Offsets are kept as given, neither clamped to 0..1 nor sorted.
    brush = new Brush.LinearGradient(begin, end, stops.MoveToImmutable());
    return true;
  }

  private static bool TryParseOffset(string token, out float offset)
  {
    // A '%' suffix divides by 100 ("50%" becomes 0.5); a bare number is taken as a fraction
    // already ("0.5").
    bool percent = token.EndsWith('%');
    string number = percent ? token[..^1] : token;
    if (!float.TryParse(number, NumberStyles.Float, CultureInfo.InvariantCulture, out offset))
    {
      return false;
    }

    if (percent)
    {
      offset /= 100f;
    }

    return true;
  }

  private static bool TryParsePoint(string token, out Point point)
  {
    point = default;
    // StringSplitOptions.None keeps empty pieces, so "1," or ",1" yields an empty coordinate that
    // fails to parse.
    string[] parts = token.Split(',', StringSplitOptions.None);
    if (parts.Length != 2 || !float.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out float x) || !float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float y))
    {
      return false;
    }

    point = new Point(x, y);
    return true;
  }

  private static string FormatPoint(Point point)
  {
    return $"{FormatFloat(point.X)},{FormatFloat(point.Y)}";
  }

  private static string FormatFloat(float value)
  {
    // Invariant culture and up to three decimals keep the text parseable in any locale; 0.33333
    // formats as "0.333", 1 as "1".
    return value.ToString("0.###", CultureInfo.InvariantCulture);
  }

  private static bool IsSame(Point a, Point b)
  {
    return Math.Abs(a.X - b.X) < 0.0001f && Math.Abs(a.Y - b.Y) < 0.0001f;
  }
}
