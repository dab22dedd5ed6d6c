/*
 * Converts drawing-model values (colors, enums, text formats, effects, styles, brushes and
 * strokes) into the matching Graphics types. Enum conversions go by member name, so each Graphics
 * enum needs a member of the same name. Style conversion builds on the brush and stroke
 * conversions, which in turn use the color conversion. Null styles, brushes and strokes become
 * empty or none values, but a null text format throws.
 */
using OblaRo.Media;
using System;
using System.Collections.Immutable;
using System.Linq;

namespace OblaRo.Presentation;

public static class DrawingExtensions
{
  /// <summary>
  /// Enum.Parse matches the name text, so this throws ArgumentException if Graphics.BlendMode lacks
  /// a member named like the source value.
  /// </summary>
  public static Graphics.BlendMode ToObsidian(this Drawing.BlendMode m) => Enum.Parse<Graphics.BlendMode>(m.ToString());
  /// <summary>
  /// Components go in alpha, red, green, blue order, the same in both directions, so a round trip
  /// keeps the color.
  /// </summary>
  public static Graphics.Color ToObsidian(this Drawing.Color c) => new(c.A, c.R, c.G, c.B);
  public static Drawing.Color ToDrawing(this Graphics.Color c) => new(c.A, c.R, c.G, c.B);
  public static Graphics.Text.TextAlign ToObsidian(this Drawing.TextAlign m) => Enum.Parse<Graphics.Text.TextAlign>(m.ToString());
  public static Graphics.Text.TextWeight ToObsidian(this Drawing.TextWeight m) => Enum.Parse<Graphics.Text.TextWeight>(m.ToString());
  public static Graphics.StrokeJointStyle ToObsidian(this Drawing.StrokeJointStyle m) => Enum.Parse<Graphics.StrokeJointStyle>(m.ToString());
  public static Graphics.Brush.LinearGradient.Stop ToObsidian(this Drawing.GradientStop m) => new(m.Color.ToObsidian(), m.Offset);
  /// <summary>
  /// A null FontFamily falls back to the persisted name of the default format's font family.
  /// </summary>
  public static Graphics.Text.TextFormat ToObsidian(this Drawing.ITextFormat m) => m == null
    ? throw new ArgumentNullException(nameof(m))
    : new Graphics.Text.TextFormat(OblaRo.Media.FontFamily.Create(m.FontFamily ?? Graphics.Text.TextFormat.Default.FontFamily.PersistedName), m.FontSize,
                 m.Weight.ToObsidian(), m.IsItalic, m.IsStrikeThrough, m.IsUnderlined, m.Alignment.ToObsidian());
  /// <summary>
  /// Only drop shadows produce an underlay, and any other effect yields null.
  /// </summary>
  public static Graphics.Underlay? ToObsidian(this Drawing.Effects.Effect effect)
  {
    if (effect is not Drawing.Effects.DropShadowEffect drop)
      return null;

    // If we have no depth, we're essentially a glow
    if (drop.Depth <= 0.001f)
      return new Graphics.Underlay.Glow(drop.Color.ToObsidian(), drop.BlurRadius);

    float radians = new Spatial.Angle(drop.Direction).Radians;
    // The Y component is negated, so with radians at π/2 and depth 4 the offset is (0, -4).
    var offset = new Spatial.Vector((float)Math.Cos(radians) * drop.Depth, -(float)Math.Sin(radians) * drop.Depth);
    return new Graphics.Underlay.Shadow(drop.Color.ToObsidian(), drop.BlurRadius, offset);
  }
  public static Graphics.Style ToObsidian(this Drawing.Style style)
  {
    // A null style maps to the empty style rather than throwing.
    if (style == null) return Graphics.Style.Empty;

    Graphics.Brush fill = Graphics.Brush.Empty.Instance;
    Graphics.Stroke stroke = Graphics.Stroke.None;
    float opacity = style.Opacity;
    Graphics.BlendMode blend = style.BlendMode.ToObsidian();
    Graphics.StyleOptions options = Graphics.StyleOptions.Default;

    // A style can be both filled and stroked, so the two checks are independent and neither
    // returns early.
    if (style is Drawing.FilledStyle filled)
      fill = filled.Fill.ToObsidian();

    if (style is Drawing.StrokedStyle strokedStyle)
      stroke = strokedStyle.Stroke.ToObsidian();

    return new Graphics.Style(fill, stroke, opacity, blend, options);
  }
  /// <summary>
  /// Media brushes map to parameterless content brushes, and any other unlisted brush type throws
  /// NotSupportedException.
  /// </summary>
  public static Graphics.Brush ToObsidian(this Drawing.Brush brush) => brush switch
  {
    null => Graphics.Brush.Empty.Instance,
    Drawing.SolidColorBrush b => new Graphics.Brush.SolidColor(b.Color.ToObsidian()),
    Drawing.LinearGradientBrush b => new Graphics.Brush.LinearGradient(b.GradientBegin, b.GradientEnd, b.Stops.Select(s => s.ToObsidian()).ToImmutableArray()),
    Drawing.MediaBrush => new Graphics.Brush.Content(),
    _ => throw new NotSupportedException($"Unsupported brush type: {brush.GetType().Name}")
  };
  /// <summary>
  /// A null stroke maps to no stroke, while a non-null stroke's brush goes through the brush
  /// conversion, so a null brush there becomes empty.
  /// </summary>
  public static Graphics.Stroke ToObsidian(this Drawing.Stroke? stroke) => stroke == null
    ? Graphics.Stroke.None
    : new Graphics.Stroke(stroke.Brush.ToObsidian(), stroke.Thickness, stroke.JointStyle.ToObsidian());
}
