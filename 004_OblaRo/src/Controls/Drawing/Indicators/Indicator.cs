using System.Windows.Media;
using OblaRo.Collections;
using OblaRo.Devices;
using OblaRo.Drawing;
using OblaRo.Extensions;
using OblaRo.Presentation;
using OblaRo.Services;
using OblaRo.Spatial;
using OblaRo.ViewModels;
using PointHitTestParameters = System.Windows.Media.PointHitTestParameters;

namespace OblaRo.Controls.Drawing.Indicators;

/// <summary>
/// Base for overlay markers drawn over a canvas item. Its parts are rebuilt each time the render is
/// invalidated, drawn in list order and hit-tested in reverse order.
/// </summary>
public abstract class Indicator : ItemViewControl<CanvasDrawing, ItemVisual<CanvasDrawing>>
{
    // -------------------------------------------------------------------------------
    //  Constants
    // -------------------------------------------------------------------------------

    public const int ZIndex_ResizeIndicator = 1;
    public const int ZIndex_HoverIndicator = 2;
    public const int ZIndex_SelectionIndicator = 3;
    public const int ZIndex_RubberBandIndicator = 4;

    // -------------------------------------------------------------------------------
    //  Fields
    // -------------------------------------------------------------------------------

    IndexedList<IndicatorPart> PartsInternal { get; } = new();

    // -------------------------------------------------------------------------------
    //  Constructors
    // -------------------------------------------------------------------------------

    protected Indicator(ItemVisual<CanvasDrawing> target, ICanvasViewModel canvasViewModel) : base(target)
    {
        // The outline stroke and any handles may reach past the control's layout bounds, and
        // clipping would cut them off.
        ClipToBounds = false;
        CanvasViewModel = canvasViewModel;
    }

    // -------------------------------------------------------------------------------
    //  Methods
    // -------------------------------------------------------------------------------

    protected abstract void UpdateIndicatorStyle();

    protected IndicatorPart? GetContentAtPoint(Point pointAtScreen)
    {
        float hitTolerance = CanvasViewModel.AppSettings.Presentation.HitTolerance;
        Extent rect = pointAtScreen.Expand(hitTolerance);

        // Render draws parts in list order, so later parts sit on top. Searching in reverse
        // returns the topmost hit part.
        return Parts
            .Reverse() // check indicators from topmost to back
            .FirstOrDefault(d => d.Drawing.IsHit(rect, d.HitPart));
    }

    protected IndicatorPart? GetContentAtMouse(System.Windows.Input.MouseEventArgs e)
        => GetContentAtPoint(e.GetPosition(this).ToOblaRoPoint());

    /// <summary>
    /// The order of these checks matters. A capture held by this indicator must be tested before
    /// any capture at all, or the capturing indicator would stop receiving hits.
    /// </summary>
    protected override HitTestResult? HitTestCore(PointHitTestParameters hitTestParameters)
    {
        System.Windows.Point hitPoint = hitTestParameters.HitPoint;

        // don't do a deeper hit test if this indicator is already handling all mouse input
        if (IsMouseCaptured)
            return new PointHitTestResult(this, hitPoint);

        // don't do a deeper hit test if any indicator is already handling all mouse input
        if (System.Windows.Input.Mouse.Captured != null)
            return null;

        // let the parent continue its hit test if the mouse is not over any of this indicator's drawings
        if (GetContentAtPoint(hitPoint.ToOblaRoPoint()) == null)
            return null;

        // have the parent skip its deeper hit test if we have successfully hit-tested; we don't have
        // any sub-visuals beyond this level, furthermore don't do deeper hit tests on drawings because
        // it gets complicated and `GetContentAtMouse` should be good enough
        return new PointHitTestResult(this, hitPoint);
    }

    protected override bool Render(DrawingContext context)
    {
        // draw indicator drawings
        foreach (System.Windows.Media.GeometryDrawing drawing in
            Parts.Select(p => p.Drawing).WhereNotNull())
        {
            context.DrawDrawing(drawing);
        }

        return true;
    }

    /// <summary>
    /// Returns an empty list when no drawing can be built, such as with a non-WPF media provider,
    /// no view model or a canvas smaller than 1 unit.
    /// </summary>
    protected virtual IReadOnlyList<IndicatorPart> GetIndicatorParts(out System.Windows.Media.GeometryDrawing? targetDrawing)
    {
        targetDrawing = CreateTransformedGeometryDrawing(out _);
        if (targetDrawing == null)
            return Array.Empty<IndicatorPart>();

        // Parts keep this drawing after the method returns, so it is frozen here. Overrides must
        // not change it afterwards.
        targetDrawing.Freeze();
        return new IndicatorStroke(targetDrawing, HittablePart.Body).AsReadOnlyArrayOf<IndicatorPart>();
    }

    protected System.Windows.Media.GeometryDrawing? CreateTransformedGeometryDrawing(
        out OblaRo.Drawing.Shapes.Shape? shape)
    {
        // Only a WPF media provider can produce platform geometry. With any other provider the
        // indicator has no parts.
        if (MediaProvider is not IWpfMediaProvider wpfMediaProvider)
        {
            shape = null;
            return null;
        }

        // This drawing is used only as the context for GetPlatformShape. Its reference is released
        // when the method returns.
        CanvasDrawing<FilledStyle> drawing = new CanvasDrawing<FilledStyle>();
        using IDisposable drawingReference = drawing.HoldReference(default);

        shape = CreateTransformedShape(Target.Item, out _);
        if (shape == null)
            return null;

        System.Windows.Media.Geometry geometry = wpfMediaProvider.GetPlatformShape(
            shape, drawing, CanvasContext);

        // Fill and Stroke may be null, which gives an unfilled or unstroked outline.
        return new System.Windows.Media.GeometryDrawing(Fill, Stroke, geometry);
    }

    protected virtual OblaRo.Drawing.Shapes.Shape? CreateTransformedShape(CanvasDrawing drawing,
        out IScaleTranslateMatrix? shapeToScreen)
    {
        // Set before the early returns so the out value is never left unassigned.
        shapeToScreen = ScaleTranslateMatrix.Identity;

        if (CanvasViewModel is not { } canvasViewModel)
            return null;
        
        // A canvas under 1 unit in either dimension gives no usable screen transform, so no shape
        // is produced.
        if (canvasViewModel.AvailableSize is { Width: < 1 } or { Height: < 1 })
            return null;
        
        // transform the shape to present time in screen space
        shapeToScreen = drawing.Transforms
            .ToScreen(canvasViewModel);

        OblaRo.Drawing.Shapes.Shape shape = drawing.Shape;
        switch (shape)
        {
            case OblaRo.Drawing.Shapes.Arrow arrow:
                // convert to a line because we don't want the arrowheads to be displayed in the outline
                // and appear between the handles, we have separate indicator parts displaying the
                // arrowheads, hit testing only works on area or the outline points
                shape = new OblaRo.Drawing.Shapes.Line(arrow.Head, arrow.Tail);
                break;
            case OblaRo.Drawing.Shapes.TextBoundary:
                // text can't be nested, so turn into a rectangle
                shape = new OblaRo.Drawing.Shapes.Rectangle(shape.Bounds);
                break;
        }
        
        // The transform is applied after the arrow and text substitutions, so those replacements
        // are built in shape space.
        return shape.Transform(shapeToScreen);
    }

    protected virtual bool TryGetMouseAtTarget(System.Windows.Input.MouseEventArgs e,
        out WpfMouseAction? action)
    {
        IndicatorContainer? container = Container;
        CanvasContainerVisual? mouseContainer = container?.Content?.GetCanvasVisual();
        
        // don't try to convert when the mouse is not over the same container as this indicator
        // (== sharing the same conversion matrix from screen to target)
        action = null;
        // When this returns false, action is always null.
        if (mouseContainer == null)
            return false;

        // create the transform applied by the indicator container and remove the target's canvas transform
        // (converting it to root screen space, so we're in the same space as the mouse position)
        ScaleTranslateMatrix screenToTargetMatrix = container
            !.GetTransformToCanvas().Apply(Target.Item
                .Transforms.ToCanvas.Inverse);

        // transform the mouse to the target space
        action = e.ToMouseAction(container, screenToTargetMatrix);
        return true;
    }

    protected void UpdateIndicatorStyle(Style style)
    {
        OblaRo.Drawing.Brush? fill = (style as FilledStyle)?.Fill?.Clone(true);
        OblaRo.Drawing.Stroke? stroke = (style as StrokedStyle)?.Stroke?.Clone(true);

        // Either value may be null when the style has no fill or no stroke.
        System.Windows.Media.Pen? basePen = MediaProvider.GetPlatformStroke(stroke, Target.Item, CanvasContext);
        System.Windows.Media.Brush? baseFill = MediaProvider.GetPlatformBrush(fill, Target.Item, CanvasContext);

        Stroke = basePen;
        Fill = baseFill;
    }

    protected override void OnRendering()
    {
        // no-op, we're always in the context of a containing visual, not performing
        // a real render pass, the visual will be be dropped in a container in the
        // current render pass
    }

    protected override void OnDrawingCache()
    {
        // no-op, we're not reusing the rendering resources between two distinct render passes
    }

    protected override void OnMouseMove(System.Windows.Input.MouseEventArgs e)
    {
        try
        {
            // base.OnMouseMove still runs through the finally block when this early return is
            // taken.
            if (IsMouseCaptured)
                return; // doing our own rendering whilst mouse is over it

            IndicatorPart? mouseOver = GetContentAtMouse(e);
            UpdateCursor(mouseOver);
        }
        finally
        {
            base.OnMouseMove(e);
        }
    }

    protected virtual void UpdateCursor(IndicatorPart? mouseOver)
    {
        // Part-specific cursors apply only with the shape tool. With any other tool the cursor is
        // cleared.
        if (CanvasContext?.Settings.ToolSettings.Tool.IsAnnotationTool() == true)
        {
            if (mouseOver?.Cursor != null)
            {
                Cursor = mouseOver.Cursor;
                ForceCursor = true;
                return;
            }
        }

        // restore the previous cursor and allow it to be overridden
        Cursor = null;
        ForceCursor = false;
    }

    protected override void OnMouseLeave(System.Windows.Input.MouseEventArgs e)
    {
        base.OnMouseLeave(e);

        // restore the previous cursor and allow it to be overridden
        Cursor = null;
        ForceCursor = false;
    }

    protected override void OnRenderInvalidated()
    {
        base.OnRenderInvalidated();

        // Clearing the parts stops a stale outline from being drawn or hit-tested while the item
        // is invalid.
        if (!CanRender)
        {
            PartsInternal.Clear();
            return;
        }

        IReadOnlyList<IndicatorPart> targetParts = GetIndicatorParts(out _);
        PartsInternal.SetItems(targetParts.ToReadOnly());
    }

    protected virtual void OnPresentationSettingsChanged()
    {
        // no-op
    }

    protected override void OnLoaded()
    {
        // Each subscription here must have a matching unsubscription in OnUnloaded, or the item
        // and settings keep this indicator reachable.
        Item.ShapeChanged += HandleItemShapeChanged;
        Item.Transforms.TransformToResolutionChanged += HandleItemLayoutTransformChanged;
        CanvasContext.Settings.PropertyChanged += HandlePresentationSettingsPropertyChanged;

        base.OnLoaded();

        // The style is applied before the render is invalidated so Fill and Stroke exist when the
        // parts are built.
        UpdateIndicatorStyle();
        InvalidateRender(true);
    }

    protected override void OnUnloaded()
    {
        Item.ShapeChanged -= HandleItemShapeChanged;
        Item.Transforms.TransformToResolutionChanged -= HandleItemLayoutTransformChanged;
        CanvasContext.Settings.PropertyChanged -= HandlePresentationSettingsPropertyChanged;

        base.OnUnloaded();
    }

    // -------------------------------------------------------------------------------
    //  Event handlers
    // -------------------------------------------------------------------------------

    void HandleViewModelTransformChange(object? sender, EventArgs e)
    {
        InvalidateRender(true);
    }

    void HandlePresentationSettingsPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        OnPresentationSettingsChanged();
    }

    void HandleItemShapeChanged(object? sender, EventArgs e)
    {
        // shape has changed so re-render the indicator
        InvalidateRender(true);
    }

    void HandleItemLayoutTransformChanged(object? sender, EventArgs e)
    {
        // container fit has changed so re-render the indicator
        InvalidateRender(true);
    }

    // -------------------------------------------------------------------------------
    //  Properties
    // -------------------------------------------------------------------------------

    protected IReadOnlyList<IndicatorPart> Parts
        => PartsInternal.ReadOnly;
    
    protected ICanvasViewModel? CanvasViewModel { get; }

    protected IndicatorContainer? Container =>
        Parent as IndicatorContainer;

    /// <summary>
    /// An item that is missing or invalid stops rendering, and OnRenderInvalidated then empties the
    /// parts.
    /// </summary>
    protected override bool CanRender => base.CanRender
                                         && Target.Item?.IsValid == true;

    protected System.Windows.Media.Brush? Fill { get; set; }

    protected System.Windows.Media.Pen? Stroke { get; set; }

    public ItemVisual<CanvasDrawing> Target => Owner;
}
