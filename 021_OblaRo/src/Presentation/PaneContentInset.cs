using System.Collections.Immutable;
using OblaRo.Drawing;
using OblaRo.Graphics;
using OblaRo.Graphics.Composition;
using OblaRo.Settings;
using OblaRo.Spatial;
using Layout = OblaRo.Graphics.Layout;

namespace OblaRo.Presentation;

/// <summary>
/// Shift each single-pane placement to sit inside the displayed backing — only when one is
/// actually displayed.
/// </summary>
public static class PaneContentInset
{
  /// <summary>
  /// A rectangle within this of the unit square counts as full-screen.
  /// </summary>
  public const float FullEpsilon = 0.001f;

  /// <summary>
  /// True when <paramref name="r"/> is the full-screen unit rectangle.
  /// </summary>
  public static bool IsFull(Extent r)
  {
    return Math.Abs(r.X) < FullEpsilon && Math.Abs(r.Y) < FullEpsilon && Math.Abs(r.Width - 1f) < FullEpsilon && Math.Abs(r.Height - 1f) < FullEpsilon;
  }

  /// <summary>
  /// True when <paramref name="layout"/> places a child over the whole unit square — the
  /// placement an un-split container gives its pane.
  /// </summary>
  public static bool FillsContainer(Layout layout)
  {
    return layout switch {
      Layout.UniformSplit split => split.Count <= 1,
      Layout.Anchored anchored => anchored.RelativeTo is null && anchored.Space == Layout.AnchorSpace.Document && !anchored.HasRootHeightOffsets && IsFull(anchored.NormalizedBounds),
      _ => true,
    };
  }

  /// <summary>
  /// True when the cue can carry a visible backing: it has a pane block, and either that
  /// block holds more than one pane or the single pane does not fill the container. A lone
  /// full-screen pane draws nothing from the theme's setting — only the cue's own pane
  /// background can be seen there — so those stay put unless the cue carries a linked audiovisual.
  /// </summary>
  public static bool ShouldInset(Visual root)
  {
    var panes = root.FindFirstVisual(v => v.IsPanes());
    // A composition with no pane block, or an empty one, gets no inset.
    if (panes is null || panes.Children.Length == 0) {
      return false;
    }

    if (panes.Children.Length > 1 || !FillsContainer(panes.Children[0].Layout)) {
      return true;
    }

    return HasLinkedAudiovisual(root);
  }

  /// <summary>
  /// True when the cue carries audible media for an inset backing to shift away from.
  /// </summary>
  public static bool HasLinkedAudiovisual(Visual root)
  {
    return root.FindFirstVisual(v => v.Key.TryGetMediaDescriptor(out var media)
      && media is Graphics.Media.MediaDescriptor.Audiovisual or Graphics.Media.MediaDescriptor.Clip) is not null;
  }

  /// <summary>
  /// Thickness of the scheme's backing stroke, or zero when there is none.
  /// </summary>
  public static float Thickness(ICanvasSettings settings)
  {
    return settings.ActivePaneBackgroundStyle is StrokedStyle { Stroke: { Thickness: > 0f } stroke } ? stroke.Thickness : 0f;
  }

  /// <summary>
  /// Applies the inset to a composition when its theme draws a backing; panes get a zero
  /// inset where no backing is shown.
  /// </summary>
  public static Graphics.Composition.Composition Apply(Graphics.Composition.Composition composition, float thickness)
  {
    // Zero thickness or no visible backing resets every pane to a zero inset rather than leaving
    // earlier values.
    float inset = thickness > 0f && ShouldInset(composition.Root) ? thickness : 0f;
    var root = Apply(composition.Root, inset);
    // Reference equality tells whether any visual changed; if none did, the same composition
    // instance is returned.
    return ReferenceEquals(root, composition.Root) ? composition : composition with { Root = root };
  }

  private static Visual Apply(Visual visual, float inset)
  {
    ImmutableArray<Visual>.Builder? builder = null;
    for (int i = 0; i < visual.Children.Length; i++) {
      var child = visual.Children[i];
      var updated = Apply(child, inset);
      // The children array is copied only on the first changed child, so an untouched subtree
      // keeps its original instances.
      if (builder is null && !ReferenceEquals(updated, child)) {
        builder = visual.Children.ToBuilder();
      }

      // Once a builder exists, every later index is written, including unchanged children, so
      // positions stay aligned.
      builder?[i] = updated;
    }

    bool pane = visual.IsPane() || visual.IsLinkedPane();
    var copy = builder is not null ? visual with { Children = builder.ToImmutable() } : visual;
    // Non-pane visuals keep their inset; a pane whose inset already matches is returned as is,
    // keeping reference equality.
    return pane && copy.ContentInset != inset ? copy with { ContentInset = inset } : copy;
  }
}
