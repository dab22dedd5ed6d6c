using OblaRo.Graphics;

namespace OblaRo.Presentation;

/// <summary>
/// Empty geometry paints nothing even with a fill. Other geometry also needs a fill, a stroke or an
/// underlay.
/// </summary>
public static class VisualPaintExtensions
{
  /// <summary>
  /// A visual "paints" when it draws something: a non-empty geometry with a fill,
  /// a stroke, or an underlay. Abstract nodes such as collections and splitters carry
  /// <see cref="Graphics.Geometry.Empty"/> and paint nothing themselves.
  /// </summary>
  public static bool Paints(this Visual visual)
    => visual.Geometry is not Graphics.Geometry.Empty &&
      (visual.Style.HasFill || visual.Style.HasStroke || visual.Style.Underlay is not null);
}
