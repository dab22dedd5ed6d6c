using OblaRo.Graphics;
using OblaRo.Graphics.Media;
using OblaRo.Models;

namespace OblaRo.Presentation;

public static class VisualExtensions
{
  public static bool IsMedia(this IVisual visual)
    => visual.Key.Head == SemanticKeys.Heads.Media;

  /// <summary>
  /// The descriptor is compared with ==, so the descriptor type's equality decides a match.
  /// </summary>
  public static bool IsMedia(this IVisual visual, MediaDescriptor media)
    => visual.Key.Head == SemanticKeys.Heads.Media
      && visual.Key.GetMediaDescriptor() == media;

  /// <summary>
  /// The Try form means a media key with no readable descriptor is simply not a model.
  /// </summary>
  public static bool IsModel(this IVisual visual)
    => visual.Key.Head == SemanticKeys.Heads.Media
      && visual.Key.TryGetMediaDescriptor(out MediaDescriptor? descriptor)
      && descriptor is MediaDescriptor.Model;

  /// <summary>
  /// Heads are compared exactly, so "pane" never matches a "panes" container.
  /// </summary>
  public static bool IsPane(this IVisual visual)
    => visual.Key.Head == SemanticKeys.Heads.Pane;

  public static bool IsPanes(this IVisual visual)
    => visual.Key.Head == SemanticKeys.Heads.Panes;

  public static bool IsOverlays(this IVisual visual)
    => visual.Key.Head == SemanticKeys.Heads.Overlays;

  public static bool IsScroller(this IVisual visual)
    => visual.Key.Head == SemanticKeys.Heads.Scroller;

  public static bool IsTranscriptText(this IVisual visual)
    => visual.Key.Head == SemanticKeys.Heads.TranscriptText;

  public static bool IsTimelineBand(this IVisual visual)
    => visual.Key.Head == SemanticKeys.Heads.TimelineBand;

  public static bool IsTimelineEntry(this IVisual visual)
    => visual.Key.Head == SemanticKeys.Heads.TimelineEntry;

  /// <summary>
  /// The scene id is read from position 1, where TimelineEntry stores it. Other heads and
  /// unparsable text give null.
  /// </summary>
  public static DatabaseId? TimelineEntrySceneId(this IVisual visual)
    => visual.Key.Head == SemanticKeys.Heads.TimelineEntry
      && visual.Key.TryGetValueAt(SemanticKeys.MediaDescriptorIndex, out string? text)
      && DatabaseId.TryParse(typeof(TimelineScript), text, out DatabaseId sceneId)
        ? sceneId
        : null;

  /// <summary>
  /// Annotation parts carry their own head and do not match here.
  /// </summary>
  public static bool IsAnnotation(this IVisual visual)
    => visual.Key.Head == SemanticKeys.Heads.Annotation;

  /// <summary>
  /// Returns the kind segment of an <c>annotation</c> node (<c>Callout</c> / <c>Underline</c>),
  /// or <see langword="null"/> when the node is not an annotation.
  /// </summary>
  public static string? AnnotationKind(this IVisual visual)
  {
    // An annotation key with no kind value also gives null.
    if (visual.Key.Head != SemanticKeys.Heads.Annotation
      || !visual.Key.TryGetValueAt(SemanticKeys.AnnotationKindIndex, out string? kind))
      return null;

    return kind;
  }

  public static bool IsAnnotationPart(this IVisual visual)
    => visual.Key.Head == SemanticKeys.Heads.AnnotationPart;

  public static bool IsLinkedDocument(this IVisual visual)
    => visual.Key.Head == SemanticKeys.Heads.LinkedDocument;

  public static bool IsLinkedPane(this IVisual visual)
    => visual.Key.Head == SemanticKeys.Heads.LinkedPane;

  public static bool IsCallout(this IVisual visual)
  {
    if (visual.Key.Head != SemanticKeys.Heads.Annotation
      || !visual.Key.TryGetValueAt(SemanticKeys.AnnotationKindIndex, out string? kind))
      return false;

    // String == is ordinal and case-sensitive, so only the exact kind "Callout" matches.
    return kind == "Callout";
  }

  /// <summary>The blurred popup part of a callout overlay.</summary>
  public static bool IsCalloutPopup(this IVisual visual)
    => visual.Key.Head == SemanticKeys.Heads.AnnotationPart && visual.Style.Fill is Brush.Portal;

  /// <summary>
  /// The backdrop of a callout overlay: the unrestricted blur when the popup may shine
  /// through (invert), otherwise a restricted frosted veil.
  /// </summary>
  public static bool IsCalloutVeil(this IVisual visual)
    => visual.Key.Head == SemanticKeys.Heads.AnnotationPart && visual.Style.Fill is Brush.Blur;

  /// <summary>
  /// The unrestricted blur backdrop of a callout — the source that sparing veils
  /// cut out of. Restricted (self-sparing) veils are not sources.
  /// </summary>
  public static bool IsCalloutVeilSparingSource(this IVisual visual)
    => visual.Key.Head == SemanticKeys.Heads.AnnotationPart
      && visual.Style.Fill is Brush.Blur { Invert: true };

  /// <summary>
  /// <c>True</c> when an <c>annotation</c> node carries a <see cref="Graphics.Geometry.TextBoundary"/>
  /// geometry.
  /// </summary>
  public static bool IsTextAnnotation(this IVisual visual)
    => visual.Key.Head == SemanticKeys.Heads.Annotation
      && visual.Geometry is Graphics.Geometry.TextBoundary;

  public static bool IsExhibitSticker(this IVisual visual)
    => visual.Key.Head == SemanticKeys.Heads.ExhibitSticker;
}
