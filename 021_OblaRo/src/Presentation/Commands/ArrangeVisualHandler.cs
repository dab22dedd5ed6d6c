using System.Diagnostics.CodeAnalysis;
using OblaRo.Graphics;
using OblaRo.Graphics.Commands;
using OblaRo.Graphics.Composition;

namespace OblaRo.Presentation.Commands;

using Composition = OblaRo.Graphics.Composition.Composition;

/// <summary>change a visual's z-order relative to its siblings — the ordering pool is determined by the target: an annotation is ranked among the annotations
///   of its parent in the same band; a callout popup is ranked among the callouts of its layer, all parts of one callout moving together and keeping their
///   relative order — other visuals are never reordered</summary>
[ServiceRegistration(CreationPolicy.Singleton, new[] { typeof(ICompositionCommandHandler<ArrangeVisualCommand>) })]
public sealed class ArrangeVisualHandler : ICompositionCommandHandler<ArrangeVisualCommand>
{
  // Returns false if the target is missing or has no parent. It also returns false if the target
  // is neither an annotation nor a non-proxy popup, or if its pool cannot move it further.
  public bool TryApply
  (
    Composition composition,
    ArrangeVisualCommand command,
    [NotNullWhen(true)] out Composition? result
  )
  {
    result = default;
    var builder = VisualBuilder.FromVisual(composition.Root);
    var target = builder.FindVisual(command.VisualId);
    var overlays = target?.Parent;
    if (overlays is null) return false;

    List<Item> items;
    Item? item;
    if (target.IsAnnotation())
    {
      var band = ZIndexBands.MediaBandOf(target);
      items = overlays.Children
        .Where(c => c.IsAnnotation() && ZIndexBands.MediaBandOf(c) == band)
        .Select(c => Annotation(c, band))
        .ToList();
      item = items.FirstOrDefault(i => i.Parts[0].Item1 == target);
    }
    else if (target.IsCalloutPopup() && target.Layout is not Layout.Proxy)
    {
      items = Callouts(overlays);
      item = items.FirstOrDefault(i => i.Parts.Any(p => p.Item1 == target));
    }
    else
    {
      return false;
    }
    if (item is null || !TryMove(items, item, command.Direction)) return false;
    // Every item is written back, not just the target, because Normalize may have renumbered the
    // whole pool.
    foreach (var move in items) move.Apply();
    result = composition with { Root = builder.Build() };
    return true;
  }

  // The offset is the z-index minus its band base. For example, band + 7 gives offset 7.
  private static Item Annotation(VisualBuilder annotation, int band) => new()
  {
    Offset = annotation.ZIndex - band,
    Parts = { (annotation, band) }
  };

  private static List<Item> Callouts(VisualBuilder overlays)
  {
    var callouts = new List<Item>();
    // Parts are grouped by owner id, and parts without an owner all fall into the Empty group. A
    // group with no non-proxy popup is left out of the pool and is never moved.
    foreach (var owner in overlays.Children.Where(c => c.IsAnnotationPart()).GroupBy(OwnerOf))
    {
      var popup = owner.FirstOrDefault(p => p.IsCalloutPopup() && p.Layout is not Layout.Proxy);
      if (popup is null) continue;
      // The popup's offset in the 500000 band becomes the whole callout's offset. For example, a
      // wire at 100003 and its popup at 500003 both move by offset 3.
      var item = new Item { Offset = popup.ZIndex - 500000 };
      foreach (var part in owner) item.Parts.Add((part, ZIndexBands.OverlayBandOf(part)));
      callouts.Add(item);
    }
    return callouts;
  }

  private static Id<Visual> OwnerOf(VisualBuilder part)
    => part.Key.TryGetOwnerId(out var owner) ? owner : Id<Visual>.Empty;

  private static bool TryMove(List<Item> items, Item target, ArrangeDirection direction)
  {
    var ordered = items.OrderBy(i => i.Offset).ToList();
    var index = ordered.IndexOf(target);
    if (ordered.Count < 2) return false;
    switch (direction)
    {
      case ArrangeDirection.ToFront
      when index != ordered.Count - 1:
        var top = ordered[^1].Offset;
        // Offsets stay below 100000, the spacing between the callout bases. Otherwise a part would
        // reach the next band, so the pool is renumbered first.
        if (top + 1 >= 100000)
        {
          Normalize(ordered);
          top = ordered[^1].Offset;
        }
        target.Offset = top + 1;
        return true;
      case ArrangeDirection.ToBack
      when index != 0:
        var bottom = ordered[0].Offset;
        // A negative offset would drop a part into the band below, so the pool is renumbered
        // first.
        if (bottom - 1 < 0)
        {
          Normalize(ordered);
          bottom = ordered[0].Offset;
        }
        target.Offset = bottom - 1;
        return true;
      case ArrangeDirection.Forward
      when index != ordered.Count - 1:
        Swap(ordered, target, ordered[index + 1]);
        return true;
      case ArrangeDirection.Backward
      when index != 0:
        Swap(ordered, target, ordered[index - 1]);
        return true;
      default:
        return false;
    }
  }

  private static void Swap(List<Item> ordered, Item a, Item b)
  {
    // Swapping equal offsets would change nothing. Renumbering in the sorted order makes them
    // distinct while keeping a below b as before.
    if (a.Offset == b.Offset) Normalize(ordered);
    (a.Offset, b.Offset) = (b.Offset, a.Offset);
  }

  private static void Normalize(List<Item> ordered)
  {
    var next = ZIndexBands.FirstSlot(0);
    foreach (var item in ordered) item.Offset = next++;
  }

  /// <summary>one entry of an ordering pool — an annotation, or all parts of one callout, which are always moved together</summary>
  private sealed class Item
  {
    /// <summary>the position within the pool the item's entire band is shifted by</summary>
    public int Offset;

    /// <summary>each part with the base z-index its offset is added to</summary>
    public readonly List<(VisualBuilder, int)> Parts = [];

    public void Apply()
    {
      foreach (var (part, band) in Parts) part.ZIndex = band + Offset;
    }
  }
}
