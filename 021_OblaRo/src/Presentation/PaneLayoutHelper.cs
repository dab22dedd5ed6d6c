/*
 * Turns pane layouts into rectangles on the unit square, measuring gaps in pixels against a
 * 1080-unit reference height, and rewrites a pane block's children to anchored layouts with
 * layout-bounded geometry.
 */
using OblaRo.Graphics;
using OblaRo.Spatial;

namespace OblaRo.Presentation;

public static class PaneLayoutHelper
{
  public const float ReferenceHeight = 1080f;
  public const float DefaultGapSize = 20f;

  public static float NormalizedGap(float gapSize)
  {
    return gapSize / ReferenceHeight;
  }

  public static Extent GetNormalizedRect(Layout layout)
  {
    return layout switch {
      Layout.Anchored a => a.NormalizedBounds,
      Layout.UniformSplit split when split.Count > 1 => GetSplitRect(split),
      _ => new Extent(0, 0, 1, 1),
    };
  }

  private static Extent GetSplitRect(Layout.UniformSplit split)
  {
    float gap = NormalizedGap(split.GapSize);
    // Each pane gives up its share of the gaps so the last pane ends at 1. For example, two panes
    // with a 20 gap get gap ≈0.0185 and size ≈0.4907, and pane 1 starts at ≈0.5093.
    float shared = (split.Count - 1f) / split.Count * gap;
    float size = 1f / split.Count - shared;
    float offset = split.Index * (size + gap);
    return split.Orientation != SplitterOrientation.Horizontal
      ? new Extent(offset, 0f, size, 1f)
      : new Extent(0f, offset, 1f, size);
  }

  /// <summary>
  /// Pins each child to the rectangle its current layout yields, and reports whether any child was
  /// rewritten.
  /// </summary>
  public static bool EnsureAnchoredPanes(VisualBuilder panes)
  {
    bool changed = false;
    foreach (var child in panes.Children) {
      if (child.Layout is not Layout.Anchored) {
        child.Layout = new Layout.Anchored(GetNormalizedRect(child.Layout));
        changed = true;
      }

      if (child.Geometry is not OblaRo.Graphics.Geometry.LayoutBounds) {
        child.Geometry = OblaRo.Graphics.Geometry.LayoutBounds.Instance;
        changed = true;
      }
    }

    return changed;
  }
}
