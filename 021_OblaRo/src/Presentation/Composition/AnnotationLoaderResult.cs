using System;
using System.Collections.Immutable;
using OblaRo.Graphics;
using OblaRo.Spatial;

namespace OblaRo.Presentation.Composition;

/// <summary>
/// What an annotation file resolves to: the media that were loaded and
/// one overlay per annotation.
/// </summary>
/// <param name="Media">
/// The loaded media, in annotation document order.
/// </param>
/// <param name="Overlays">
/// One <see cref="VisualBuilder"/> per annotation, in annotation document
/// order.
/// </param>
/// <param name="PaneLayout">
/// The pane layout stored on the primary annotation.
/// </param>
public sealed record AnnotationLoaderResult(
    ImmutableArray<LoadedMedia> Media,
    ImmutableArray<VisualBuilder> Overlays,
    Layout? PaneLayout) {
    /// <summary>
    /// The first media payload, or <c>null</c> when there is none.
    /// </summary>
    public LoadedMedia? PrimaryMedia => Media.Length > 0 ? Media[0] : null;

    /// <summary>
    /// The annotations of the primary media, or an empty array.
    /// </summary>
    public ImmutableArray<VisualBuilder> Annotations => PrimaryMedia?.Annotations ?? [];

    /// <summary>
    /// The primary media's layout, when declared.
    /// </summary>
    public Layout? MediaLayout => PrimaryMedia?.Layout;

    /// <summary>
    /// The primary media's scroll layout, when declared.
    /// </summary>
    public Layout? MediaScrollLayout => PrimaryMedia?.ScrollLayout;

    /// <summary>The active media mask, when declared.</summary>
    public Geometry? MediaMask => PrimaryMedia?.Mask;

    /// <summary>The primary media camera override, when declared.</summary>
    public ModelCamera? Camera => PrimaryMedia?.Camera;

    /// <summary>The primary media viewport, when declared.</summary>
    public Extent? MediaViewport => PrimaryMedia?.Viewport;

    /// <summary>The primary media backdrop fill, when declared.</summary>
    public Color? MediaBackground => PrimaryMedia?.Background;

    /// <summary>The primary media's model environment choice, when explicit.</summary>
    public ModelEnvironment? MediaEnvironment => PrimaryMedia?.Environment;

    /// <summary>
    /// The primary model's custom environment source path, when one was
    /// declared.
    /// </summary>
    public string? MediaCustomEnvironment => PrimaryMedia?.CustomEnvironment;

    /// <summary>The primary media's hidden nodes, when declared.</summary>
    public ModelNodeSet? MediaHiddenNodes => PrimaryMedia?.HiddenNodes;

    /// <summary>
    /// An empty result: no media and no overlays.
    /// </summary>
    public static readonly AnnotationLoaderResult Empty = new(
        ImmutableArray<LoadedMedia>.Empty,
        ImmutableArray<VisualBuilder>.Empty,
        null);
}
