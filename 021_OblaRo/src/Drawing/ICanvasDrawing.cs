namespace OblaRo.Drawing;

using OblaRo.Collections;
using OblaRo.Drawing.Effects;
using OblaRo.Drawing.Shapes;
using OblaRo.Media;
using OblaRo.Spatial;
using System;
using System.ComponentModel;

/// <summary>
/// Contract for one drawing on a canvas, tied to the CanvasDrawing type through IPlatformBase.
/// </summary>
public interface ICanvasDrawing :
    IPlatformBase<CanvasDrawing>,
    IChild
{
    /// <summary>
    /// The arguments carry the render state values for the change.
    /// </summary>
    event EventHandler<ValueChangeEventArgs<CanvasDrawingRenderState>>? RenderStateChanged;

    event EventHandler? BlendModeChanged,
        OpacityChanged,
        ShapeChanged,
        EffectsChanged,
        ZIndexChanged,
        VisibleChanged,
        CanvasChanged,
        MediaChanged;

    /// <summary>
    /// Reports media added to or removed from this drawing's descendants.
    /// </summary>
    event EventHandler<CollectionChangeEventArgs<IMedia>>? DescendantMediaChanged;

    event EventHandler<TransitionEventArgs>? ChildrenTransitionBegin;

    event EventHandler? InteractionBegin,
        InteractionEnd,
        InteractionEnding;

    void RecalculateBounds();

    void Clear();

    string ToString();

    /// <summary>
    /// Returns whether this canvas drawing is behind \em other in the canvas's Z-index ordering.
    /// In other words, whether this instance would be rendered behind \em other.
    /// </summary>
    bool IsBehindOther(CanvasDrawing other);

    /// <summary>
    /// With toFront the drawing goes straight to the front instead of one step; the change made is
    /// returned.
    /// </summary>
    CanvasChange BringForward(bool toFront = false);

    /// <summary>
    /// With toBack the drawing goes straight to the back instead of one step.
    /// </summary>
    CanvasChange SendBackward(bool toBack = false);

    FreeformShape ToOutline(int roundedShapeSegments);

    /// <summary>
    /// Reports success through its return value, so check it before using the flattened shape.
    /// </summary>
    bool TryFlatten(int roundedShapeSegments, out FreeformShape flattened);

    /// <summary>
    /// Always returns a shape, unlike TryFlatten.
    /// </summary>
    FreeformShape FlattenOrOutline(int roundedShapeSegments);

    /// <summary>
    /// The new() constraint lets this overload create the interaction itself.
    /// </summary>
    TInteraction BeginInteraction<TInteraction>(ICanvasContext canvasContext)
        where TInteraction : Interaction<CanvasDrawing>, new();

    /// <summary>
    /// Starts an interaction the caller already built instead of creating one.
    /// </summary>
    Interaction BeginInteraction(Interaction<CanvasDrawing> interaction,
        ICanvasContext canvasContext);

    void SetNewId();

    /// <summary>
    /// Returns false when no media resolution can be given; TryGetMediaSize is the non-integer
    /// form.
    /// </summary>
    bool TryGetMediaResolution(out SizeI size);

    ICanvasContext CanvasContext { get; set; }

    int Id { get; set; }

    /// <summary>
    /// Returns a CanvasDrawing, not a full copy of this one's content.
    /// </summary>
    CanvasDrawing CloneEmpty();

    /// <summary>
    /// Gets the transforms used to manage the layout of this drawing.
    /// </summary>
    ILayoutTransforms Transforms { get; }

    Canvas Canvas { get; }

    Layout Layout { get; set; }

    /// <summary>
    /// BringForward and SendBackward return a CanvasChange; setting this directly does not.
    /// </summary>
    int ZIndex { get; set; }

    bool IsVisible { get; set; }

    string DisplayName { get; set; }

    bool CanFlatten { get; }

    bool CanArrangeBackward { get; }

    bool CanArrangeForward { get; }

    bool IsInteracting { get; }

    /// <summary>
    /// May be null.
    /// </summary>
    Shape? Mask { get; set; }

    DrawingChildList Children { get; }

    bool TryGetMediaSize(out Size size);

    /// <summary>
    /// May be null.
    /// </summary>
    Interaction? CurrentInteraction { get; }

    Style Style { get; }

    /// <summary>
    /// May be null.
    /// </summary>
    Shape? Shape { get; set; }

    CanvasDrawingRenderState RenderState { get; }

    Aspect Aspect { get; }

    float RotationDegrees { get; set; }

    Extent Bounds { get; }

    /// <summary>
    /// Gets or sets whether this item has been changed since the last sync with the presentation layer.
    /// </summary>
    bool IsRenderCacheInvalidated { get; set; }

    ObservableList<Effect> Effects { get; }

    bool CanUserZoom { get; set; }

    bool CanUserCrop { get; set; }

    bool CanUserSelect { get; set; }

    bool CanUserDrag { get; set; }

    bool CanUserPan { get; set; }

    bool CanUserEditVertices { get; set; }

    bool CanUserResize { get; set; }

    bool CanUserStretch { get; set; }

    bool CanUserArrange { get; set; }

    /// <summary>
    /// Gets which parts of the drawing are hittable according to the drawing type and current properties (e.g.,
    /// <see cref="ICanvasDrawing.Style"/>).
    /// </summary>
    HittablePart HitMode { get; }

    bool IsConstrainedToLayoutBounds { get; set; }

    bool IsRemoving { get; set; }
}

/// <summary>
/// Unknown is zero, so it is the default value of this type.
/// </summary>
public enum CanvasDrawingRenderState
{
    /// <summary>
    /// State is unknown.
    /// </summary>
    Unknown,

    /// <summary>
    /// State is rendering failed.
    /// </summary>
    Failed,

    /// <summary>
    /// State is rendered.
    /// </summary>
    Rendered,

    /// <summary>
    /// State is not visible and rendering was skipped.
    /// </summary>
    NotVisible
}

[Flags]
public enum HittablePart
{
    None = 0,
    /// <summary>
    /// Any is 3, with both the Fill bit and the Stroke bit set.
    /// </summary>
    Fill = 1 << 0,
    Stroke = 1 << 1,
    Any = Fill | Stroke,

    // The names the WPF hit tests use.
    Body = Fill,
    Outline = Stroke,
    All = Any
}

/// <summary>
/// Always is int.MaxValue, so every bit is set and HasFlag(Selecting) is also true for Always.
/// Never is zero, so HasFlag(Never) is true for every value; compare with equality instead.
/// </summary>
[Flags]
public enum HitCondition
{
    /// <summary>
    /// Never included as a part of hit testing, regardless of whether #Selecting is set in the hit condition.
    /// </summary>
    Never = 0,

    /// <summary>
    /// Only include the item in the results of #HitTest(Point, Size, HitCondition) when one of more other
    /// items exist in the results.
    /// </summary>
    Selecting = 1 << 0,

    /// <summary>
    /// Always include the item in the hit testing results.
    /// </summary>
    Always = int.MaxValue
}
