using OblaRo.Graphics;
using OblaRo.Models;

namespace OblaRo.Presentation;

public static class SemanticKeyExtensions
{
  /// <summary>
  /// For an <c>annotationPart</c> node, extracts the owning annotation's id from index 1.
  /// Returns <see langword="false"/> for any node that is not an annotation part.
  /// </summary>
  public static bool TryGetOwnerId(this SemanticKey key, out Id<Visual> ownerId)
  {
    // All three checks must pass. Owner text that does not parse as a long gives the same result
    // as a non-part node: false with an Empty id.
    if (key.Head == SemanticKeys.Heads.AnnotationPart
      && key.TryGetValueAt(SemanticKeys.AnnotationPartOwnerIdIndex, out string? idText)
      && long.TryParse(idText, out long id))
    {
      ownerId = new Id<Visual>(id);
      return true;
    }

    ownerId = Id<Visual>.Empty;
    return false;
  }

  /// <summary>
  /// For a <c>pane</c> node, extracts the pane index stored at bag position 1.
  /// Returns <see langword="false"/> for any node that is not a pane.
  /// </summary>
  public static bool TryGetPaneIndex(this SemanticKey key, out int index)
  {
    // Pane(index) stores the index at position 1. A failed lookup reports -1, which is never a
    // valid position.
    if (key.Head == SemanticKeys.Heads.Pane
      && key.TryGetValueAt(1, out string? text)
      && int.TryParse(text, out int value))
    {
      index = value;
      return true;
    }

    index = -1;
    return false;
  }

  /// <summary>
  /// For a <c>linkedPane</c> node, extracts the source-pane index. Returns
  /// <see langword="false"/> for any node that is not a linked pane.
  /// </summary>
  public static bool TryGetLinkedPaneIndex(this SemanticKey key, out int index)
  {
    // Position 1 holds the content key, so the index is read from 2.
    if (key.Head == SemanticKeys.Heads.LinkedPane
      && key.TryGetValueAt(2, out string? text)
      && int.TryParse(text, out int value))
    {
      index = value;
      return true;
    }

    index = -1;
    return false;
  }

  /// <summary>
  /// For a <c>scroller</c> node, extracts the routing hint stored at bag position 1.
  /// Returns <see langword="false"/> for any node that is not a scroller.
  /// </summary>
  public static bool TryGetScrollerHintIndex(this SemanticKey key, out int index)
  {
    // The hint exists only on keys built with Scroller(hintIndex).
    if (key.Head == SemanticKeys.Heads.Scroller
      && key.TryGetValueAt(1, out string? text)
      && int.TryParse(text, out int value))
    {
      index = value;
      return true;
    }

    index = -1;
    return false;
  }
}
