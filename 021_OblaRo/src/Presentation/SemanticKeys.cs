/*
 * Builds the SemanticKey values that name nodes of the visual tree: each key is a head string from
 * Heads followed by optional text segments. Constructors place their segments at fixed positions,
 * and the index constants record those positions so that readers such as TryGetOwnerId,
 * TryGetPaneIndex and TimelineEntrySceneId can pull values back out. Positions count the head as
 * 0, so the first segment after the head sits at 1. Segment order in a constructor and its
 * matching constant must change together, or lookups read the wrong text or fail to parse.
 */
using OblaRo.Extensions;
using OblaRo.Graphics;
using OblaRo.Graphics.Media;
using OblaRo.Graphics.Rendering;
using OblaRo.Models;

namespace OblaRo.Presentation;

/// <summary>
/// Canonical <see cref="SemanticKey"/> constructors for the runtime/persisted tree, plus the
/// bag-index constants those constructors use. Construct through here, never raw
/// <see cref="SemanticKey.Create"/>.
/// </summary>
public static class SemanticKeys
{
  /// <summary>
  /// Annotation(kind, descriptor) writes kind at 1 and the descriptor text at 2; IsCallout reads
  /// position 1 and compares it with "Callout".
  /// </summary>
  public const int AnnotationKindIndex = 1;
  public const int AnnotationMediaDescriptorIndex = 2;

  /// <summary>
  /// AnnotationPart writes the owner id at 1, which TryGetOwnerId parses as a long; the optional
  /// descriptor follows at 2.
  /// </summary>
  public const int AnnotationPartOwnerIdIndex = 1;
  public const int AnnotationPartMediaDescriptorIndex = 2;

  /// <summary>
  /// Matches Media(descriptor) without an instance. When an instance is given, the instance segment
  /// takes position 1 and the descriptor moves to 2.
  /// </summary>
  public const int MediaDescriptorIndex = 1;

  public static SemanticKey PaneBorder() => SemanticKey.Create(Heads.PaneBorder);
  public static SemanticKey TranscriptBand() => SemanticKey.Create(Heads.TranscriptBand);
  public static SemanticKey TimelineBand() => SemanticKey.Create(Heads.TimelineBand);
  /// <summary>
  /// The scene id lands at position 1, the same position TimelineEntrySceneId reads through
  /// MediaDescriptorIndex.
  /// </summary>
  public static SemanticKey TimelineEntry(DatabaseId sceneId) => SemanticKey.Create(Heads.TimelineEntry, sceneId.ToString());
  public static SemanticKey TranscriptText() => SemanticKey.Create(Heads.TranscriptText);
  public static SemanticKey DesignationDocs() => SemanticKey.Create(Heads.DesignationDocs);
  public static SemanticKey LinkedDocument(string contentKey) => SemanticKey.Create(Heads.LinkedDocument, contentKey);
  public static SemanticKey LinkedStage(string contentKey) => SemanticKey.Create(Heads.LinkedStage, contentKey);
  public static SemanticKey LinkedPanes(string contentKey) => SemanticKey.Create(Heads.LinkedPanes, contentKey);
  public static SemanticKey LinkedOverlays(string contentKey) => SemanticKey.Create(Heads.LinkedOverlays, contentKey);
  /// <summary>
  /// Content key at 1, pane index at 2; TryGetLinkedPaneIndex reads position 2, so LinkedPane("k",
  /// 3) gives back 3.
  /// </summary>
  public static SemanticKey LinkedPane(string contentKey, int index) => SemanticKey.Create(Heads.LinkedPane, contentKey, index.ToStringInvariant());

  public static SemanticKey DesignationVideo() => SemanticKey.Create(Heads.DesignationVideo);

  public static SemanticKey Root() => SemanticKey.Create(Heads.Root);

  public static SemanticKey ExportStage() => SemanticKey.Create(Heads.ExportStage);
  public static SemanticKey ExportBackground() => SemanticKey.Create(Heads.ExportBackground);
  public static SemanticKey ExportLabel(int index) => SemanticKey.Create(Heads.ExportLabel, index.ToStringInvariant());

  public static SemanticKey Overlays() => SemanticKey.Create(Heads.Overlays);
  public static SemanticKey Panes() => SemanticKey.Create(Heads.Panes);
  /// <summary>
  /// Pane(2) gives head "pane" with "2" at position 1, which TryGetPaneIndex returns as 2;
  /// EnsureValidPane rewrites each pane's key this way from its child position.
  /// </summary>
  public static SemanticKey Pane(int index) => SemanticKey.Create(Heads.Pane, index.ToStringInvariant());
  public static SemanticKey Scroller() => SemanticKey.Create(Heads.Scroller);
  /// <summary>
  /// The parameterless overload carries no hint, so TryGetScrollerHintIndex returns false for it;
  /// CreateScroller(-1) in EnsureValidPane supplies -1 as the hint.
  /// </summary>
  public static SemanticKey Scroller(int hintIndex) => SemanticKey.Create(Heads.Scroller, hintIndex.ToStringInvariant());

  public static SemanticKey Media(MediaDescriptor descriptor) => SemanticKey.Create(Heads.Media, descriptor.ToString());
  /// <summary>
  /// A null instance falls back to the one-segment form, so both overloads yield identical keys for
  /// the same descriptor.
  /// </summary>
  public static SemanticKey Media(MediaDescriptor descriptor, string? instance) =>
    instance is null ? Media(descriptor) : SemanticKey.Create(Heads.Media, OblaRo.Graphics.SemanticKeyExtensions.FormatMediaInstanceSegment(instance), descriptor.ToString());

  public static SemanticKey Annotation(string kind) => SemanticKey.Create(Heads.Annotation, kind);

  public static SemanticKey ExhibitSticker() => SemanticKey.Create(Heads.ExhibitSticker);
  public static SemanticKey Annotation(string kind, MediaDescriptor descriptor) => SemanticKey.Create(Heads.Annotation, kind, descriptor.ToString());

  public static SemanticKey AnnotationPart(Id<Visual> ownerId) => SemanticKey.Create(Heads.AnnotationPart, ownerId.ToString());
  public static SemanticKey AnnotationPart(Id<Visual> ownerId, MediaDescriptor descriptor) => SemanticKey.Create(Heads.AnnotationPart,
    ownerId.ToString(),
    descriptor.ToString());

  /// <summary>
  /// The head "clock" is not one of the Heads constants, so none of the head checks in
  /// VisualExtensions match this key.
  /// </summary>
  public static SemanticKey PresentationClock() => SemanticKey.Create("clock", "presentation");

  /// <summary>
  /// Head strings compared by every Is* predicate; renaming one changes how existing keys are
  /// recognised.
  /// </summary>
  public static class Heads
  {
    public const string Root = "root";
    public const string Overlays = "overlays";
    public const string Panes = "panes";
    public const string Pane = "pane";
    public const string Scroller = "scroller";
    public const string Media = "media";
    public const string Annotation = "annotation";
    public const string AnnotationPart = "annotationPart";
    public const string DesignationDocs = "designationDocs";
    public const string DesignationVideo = "designationVideo";
    public const string TranscriptBand = "transcriptBand";
    public const string TranscriptText = "transcriptText";
    public const string TimelineBand = "timelineBand";
    public const string TimelineEntry = "timelineEntry";
    public const string LinkedDocument = "linkedDocument";
    public const string LinkedStage = "linkedStage";
    public const string LinkedPanes = "linkedPanes";
    public const string LinkedOverlays = "linkedOverlays";
    public const string LinkedPane = "linkedPane";
    public const string ExhibitSticker = "exhibitSticker";
    public const string PresentationBackground = "presentationBackground";
    public const string PaneBorder = "paneBorder";
    public const string ExportStage = "exportStage";
    public const string ExportBackground = "exportBackground";
    public const string ExportLabel = "exportLabel";
  }
}
