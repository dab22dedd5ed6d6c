using System.Collections.Generic;
using OblaRo.Graphics;
using OblaRo.Spatial;

namespace OblaRo.Presentation.Composition;

/// <summary>
/// Presenter-level composition inputs for one annotation layout decision.
/// </summary>
/// <param name="Pane">The rolo pane being mutated with annotations.</param>
/// <param name="Media">The primary media and zero or more standalone media for embedded pane variants.</param>
/// <param name="OverlayParts">The annotation overlay parts for the primary relative media item, if any.</param>
/// <param name="OverlaysBounds">The measured bounds of the rasterized overlays.</param>
/// <param name="IsVideo">Whether the primary media came from a conference video/session-video projection.</param>
public sealed record AnnotationWriterContext(
   OblaRo.Graphics.Visual Pane,
   IReadOnlyList<PaneMedia> Media,
   IReadOnlyList<Visual> OverlayParts,
   Extent OverlaysBounds,
   bool IsVideo)
{
   /// <summary>
   /// Wraps the single media and its bounds as a one-item Media list with no standalone extras, so
   /// PrimaryMedia always resolves for contexts built this way.
   /// </summary>
   public AnnotationWriterContext(
      Visual pane,
      Visual media,
      IReadOnlyList<Visual> overlayParts,
      Extent mediaBounds,
      Extent overlaysBounds,
      bool isVideo)
      : this(
         pane,
         [new PaneMedia(media, mediaBounds)],
         overlayParts,
         overlaysBounds,
         isVideo)
   {
   }

   /// <summary>
   /// Media must hold at least one item; the first entry is the primary media.
   /// </summary>
   public PaneMedia PrimaryMedia => Media[0];

   /// <summary>
   /// Only the primary media's bounds; bounds of any standalone media are not reflected here.
   /// </summary>
   public Extent MediaBounds => PrimaryMedia.Bounds;
}
