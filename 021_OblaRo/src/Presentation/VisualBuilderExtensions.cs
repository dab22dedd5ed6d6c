using System.Diagnostics.CodeAnalysis;

using OblaRo.Graphics;
using OblaRo.Graphics.Media;
using OblaRo.Presentation.Composition;

using static OblaRo.Graphics.Layout;

namespace OblaRo.Presentation;

public static class VisualBuilderExtensions
{
  public static bool TryGetPaneContainer(this VisualBuilder root, [NotNullWhen(true)] out VisualBuilder? panes)
  {
    panes = root.FindFirstVisual(SemanticKeys.Panes());
    return panes is not null;
  }

  public static bool TryGetPane(this VisualBuilder panes, int index, [NotNullWhen(true)] out VisualBuilder? pane)
  {
    pane = panes.FindFirstVisual(SemanticKeys.Pane(index));
    if (pane is null) return false;

    // This lookup changes the pane: it resets the key, clipping and hit policy, and adds a
    // scroller when none exists.
    pane.EnsureValidPane(index);
    return true;
  }

  /// <summary>
  /// Replaces whatever content a pane shows with exactly the media behind
  /// <paramref name="media"/> (for example a rendered presentation document).
  /// Throws <see cref="InvalidOperationException"/> when the pane has no scroller.
  /// </summary>
  public static void SetPaneContent(this VisualBuilder pane, MediaDescriptor media)
  {
    // The content is built before the scroller check, so a missing scroller throws and the new
    // content is discarded.
    VisualBuilder content = ScrollerComposer.CreateMediaContent(media);
    VisualBuilder? scroller = pane.FindFirstVisual(VisualExtensions.IsScroller);
    if (scroller is null) throw new InvalidOperationException("missing pane scroller.");

    // Clearing before adding leaves the new content as the scroller's only child.
    scroller.ClearChildren();
    scroller.AddChild(content);
  }

  public static void EnsureSplitPanes(this VisualBuilder panes, int count,
    SplitterOrientation orientation, float gapSize)
  {
    panes.EnsurePanes(count);
    // EnsurePanes runs first so Children[i] exists for every i. With count 3, the panes get
    // UniformSplit slots 0, 1 and 2 of 3.
    for (int i = 0; i < count; i++)
      panes.Children[i].Layout = new UniformSplit(orientation, i, count, gapSize);
  }

  /// <summary>
  /// Collapses back to a single pane whose layout is inherited from its parent.
  /// </summary>
  public static void EnsureSinglePane(this VisualBuilder panes)
  {
    panes.EnsurePanes(1);
    panes.Children[0].Layout = Inherited.Instance;
  }

  public static void MovePaneToFront(this VisualBuilder panes, int paneIndex)
  {
    // Index 0 is already in front. Out-of-range indices are ignored.
    if (paneIndex <= 0 || paneIndex >= panes.Children.Count) return;

    VisualBuilder moved = panes.Children[paneIndex];
    // Children are compared by reference. For example [A, B, C] with index 2 becomes [C, A, B].
    List<VisualBuilder> reordered = panes.Children.Where(c => c != moved).ToList();
    reordered.Insert(0, moved);

    panes.ClearChildren();
    panes.AddChildren(reordered);
  }

  /// <summary>
  /// Removes callout overlays living in the overlays node whose owning annotations
  /// sit in <paramref name="droppedPanes"/>. Callout parts record their owning
  /// annotation's id, so those ids identify the overlays to remove.
  /// </summary>
  public static void RemoveCalloutOverlays(this VisualBuilder root, IEnumerable<VisualBuilder> droppedPanes)
  {
    // With no owners, the overlays node is never searched.
    var ownerIds = CalloutOwnersIn(droppedPanes);
    if (ownerIds.Count == 0) return;

    VisualBuilder? overlays = root.FindFirstVisual(v => v.IsOverlays());
    if (overlays is null) return;

    // The matching list is built before any removal, so RemoveChild does not change the sequence
    // being iterated.
    foreach (VisualBuilder popup in CalloutOverlaysOf(overlays, ownerIds))
      overlays.RemoveChild(popup);
  }

  /// <summary>
  /// Conceals or restores the callout overlays owned by annotations inside <paramref name="pane"/>.
  /// </summary>
  public static void SetCalloutOverlaysVisible(this VisualBuilder root, VisualBuilder pane, bool isVisible)
  {
    var ownerIds = CalloutOwnersIn([pane]);
    if (ownerIds.Count == 0) return;

    VisualBuilder? overlays = root.FindFirstVisual(v => v.IsOverlays());
    if (overlays is null) return;

    foreach (VisualBuilder popup in CalloutOverlaysOf(overlays, ownerIds))
      popup.IsVisible = isVisible;
  }

  /// <summary>
  /// Parts without a parsable owner are dropped as Empty ids. The set also removes duplicate
  /// owners.
  /// </summary>
  private static HashSet<Id<Visual>> CalloutOwnersIn(IEnumerable<VisualBuilder> panes) =>
    panes.SelectMany(p => p.FindVisuals(v => v.IsAnnotationPart()))
      .Select(v => v.Key.TryGetOwnerId(out Id<Visual> id) ? id : Id<Visual>.Empty)
      .Where(id => id != Id<Visual>.Empty)
      .ToHashSet();

  /// <summary>
  /// Only direct children of the overlays node are checked.
  /// </summary>
  private static List<VisualBuilder> CalloutOverlaysOf(VisualBuilder overlays, HashSet<Id<Visual>> owners) =>
    overlays.Children
      .Where(c => c.IsAnnotationPart()
        && c.Key.TryGetOwnerId(out Id<Visual> id) && owners.Contains(id))
      .ToList();

  public static void EnsurePanes(this VisualBuilder panes, int count)
  {
    // Extra children are trimmed from the end, keeping the first count. A count of 0 or less
    // removes every pane.
    if (panes.Children.Count > count)
    {
      List<VisualBuilder> keep = panes.Children.Take(count).ToList();
      panes.ClearChildren();
      panes.AddChildren(keep);
    }

    while (panes.Children.Count < count)
      panes.AddChild(new VisualBuilder());

    // Every pane is re-keyed to its position, so keys follow child order after trimming or growth.
    for (int i = 0; i < count; i++)
      panes.Children[i].EnsureValidPane(i);
  }

  private static void EnsureValidPane(this VisualBuilder pane, int thisPaneIndex)
  {
    pane.Key = SemanticKeys.Pane(thisPaneIndex);
    pane.ClipToLayoutBounds = true;
    pane.HitPolicy = HitTestPolicy.None;

    // A scroller anywhere below the pane counts. A new one is added only when none is found.
    if (pane.FindFirstVisual(VisualExtensions.IsScroller) is null)
      pane.AddChild(ScrollerComposer.CreateScroller(-1));
  }
}
