using System;
using OblaRo.Spatial;

namespace OblaRo.Graphics;

/// <summary>
/// Formats and parses <see cref="Stroke"/> to and from the authored space-separated string —
/// <c>brush [thickness [jointStyle]]</c>, e.g. <c>#FF7F00 1</c> or
/// <c>linear-gradient(#ff00ff, #0000ff) 2 rounded</c>.
///
/// <para>The brush part may itself contain spaces (inside a gradient's stop list), so parsing finds the
/// brush's end first (through a closing <c>)</c> for a function, or at the first whitespace otherwise)
/// and only then splits the remainder into thickness and joint style.</para>
///
/// <para>Parsing never throws; an unrecognized string yields <c>false</c> from <see cref="TryParse"/>.</para>
/// </summary>
public static class StrokeFormat
{
  /// <summary>Formats a stroke, or <c>null</c> when the brush's kind is unknown to this runtime.</summary>
  public static string? Format(Stroke? stroke)
  {
    if (stroke is null)
    {
      return null;
    }

    string? brush = BrushFormat.Format(stroke.Brush);
    if (brush is null)
    {
      return null;
    }

    // Thickness is always written, even at the 1 that parsing defaults to, because the joint style
    // can only follow a thickness.
    string core = $"{brush} {stroke.Thickness.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture)}";
    // Joint style is omitted only at the enum's default value, but parsing defaults to Rounded;
    // the two agree only when Rounded is that default value.
    return stroke.JointStyle != default(StrokeJointStyle) ? $"{core} {stroke.JointStyle}" : core;
  }

  /// <summary>Parses the authored form back to a <see cref="Stroke"/>; throws <see cref="FormatException"/> when the text is not a stroke.</summary>
  public static Stroke Parse(string text)
  {
    if (!TryParse(text, out Stroke stroke))
    {
      throw new FormatException($"'{text}' is not a stroke.");
    }

    return stroke;
  }

  /// <summary>Parses the authored form; never throws, returns <c>false</c> for an unrecognized string.</summary>
  public static bool TryParse(string? text, out Stroke stroke)
  {
    stroke = null!;
    string? trimmed = text?.Trim();
    if (string.IsNullOrEmpty(trimmed))
    {
      return false;
    }

    // Find where the brush token ends: through a closing paren for a function brush (its stop list
    // may contain spaces) or at the first whitespace for a plain color token.
    string brushToken;
    string remainder;
    // Matches BrushFormat's prefix case-insensitively, so mixed-case gradients are split here the
    // same way BrushFormat accepts them.
    if (trimmed.StartsWith("linear-gradient(", StringComparison.OrdinalIgnoreCase))
    {
      // The first ')' ends the brush, which holds because the stop syntax has no nested
      // parentheses; text after it goes to thickness and joint style.
      int close = trimmed.IndexOf(')');
      if (close < 0)
      {
        return false;
      }

      brushToken = trimmed.Substring(0, close + 1);
      remainder = trimmed.Substring(close + 1);
    }
    else
    {
      // Only space and tab end a plain colour token; other whitespace stays in the brush token and
      // is left for BrushFormat to accept or reject.
      int space = trimmed.IndexOfAny(new[] { ' ', '\t' });
      brushToken = space < 0 ? trimmed : trimmed.Substring(0, space);
      remainder = space < 0 ? string.Empty : trimmed.Substring(space);
    }

    if (!BrushFormat.TryParse(brushToken, out Brush? brush) || brush is null)
    {
      return false;
    }

    float thickness = 1f;
    StrokeJointStyle jointStyle = StrokeJointStyle.Rounded;
    // At most two trailing tokens: thickness then joint style; with none, thickness is 1 and joint
    // style Rounded.
    string[] tokens = remainder.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
    if (tokens.Length > 2)
    {
      return false;
    }

    if (tokens.Length >= 1 && !float.TryParse(tokens[0], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out thickness))
    {
      return false;
    }

    // Enum.TryParse also accepts numeric text, so "2" parses as whichever member has that value.
    if (tokens.Length == 2 && !Enum.TryParse(tokens[1], true, out jointStyle))
    {
      return false;
    }

    stroke = new Stroke(brush, thickness, jointStyle);
    return true;
  }
}
