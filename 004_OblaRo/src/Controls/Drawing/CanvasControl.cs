/*
 * Hosts a render element and, when the view model allows interaction, an indicator container, and
 * turns mouse and wheel input into edits of canvas drawings. GetTransformToCanvas maps control
 * coordinates to canvas coordinates, and hit testing, mouse actions and placement size checks
 * build on it. A new annotation or zoom region is placed in async steps: a Begin…Placement method
 * builds a shape and shows it through an indicator, ContinuePlacement waits for the indicator's
 * EndEdit, and EndPlacement or CancelPlacement then commits or drops the pending NewAnnotation.
 * The wheel helpers each begin an interaction on an item, end it at once, and fold the resulting
 * change into the undo service. BindViewModel subscribes to settings, content and undo events, and
 * UnbindViewModel detaches them.
 */
using OblaRo.Drawing;
using OblaRo.Drawing.Annotations;
using OblaRo.Drawing.Shapes;
using OblaRo.Extensions;
using OblaRo.Models;
using OblaRo.Presentation;
using OblaRo.Spatial;
using System.ComponentModel;
using System.Windows.Threading;
using System.Windows;
using System.Windows.Input;
using OblaRo.Controls.Drawing.Indicators;
using OblaRo.Devices;
using OblaRo.Services;
using OblaRo.Settings;
using System.Windows.Controls;
using OblaRo.Windows.Controls;
using System.Windows.Media;
using Brush = System.Windows.Media.Brush;
using Brushes = System.Windows.Media.Brushes;
using MouseButton = System.Windows.Input.MouseButton;
using OblaRo.ViewModels;
using Point = OblaRo.Spatial.Point;
using Size = OblaRo.Spatial.Size;
using Vector = OblaRo.Spatial.Vector;

namespace OblaRo.Controls.Drawing;

/// <summary>
/// A control for editing drawings in a canvas.
/// </summary>
public partial class CanvasControl : ViewControl<ICanvasViewModel>
{
    /// <summary>
    /// A formalized placement mode based on the current active tool and modifier keys.
    /// </summary>
    /// <remarks>
    /// This (somewhat) cleans up operations, as we can reason about what is desired within a single modality.
    /// We don't need to handle the case of any attempt to draw when the select tool is selected, whether
    /// or not modifier keys are pressed.
    /// </remarks>
    [Flags]
    private enum PlacementMode
    {
        None = 0,
        /// <summary>
        /// A modifier bit added to a base mode; BeginAnnotationPlacement tests it with HasFlag to
        /// decide whether the new annotation is shown through a rubber-band proxy or added to its
        /// parent at once.
        /// </summary>
        RubberBandFlag = 1 << 0,
        /// <summary>
        /// OnMouseUp masks with DragExtent | Draw, so both rubber-band variants of these modes also
        /// count as a drag or draw in progress.
        /// </summary>
        DragExtent = 1 << 5,
        DragExtentRubberBand = DragExtent | RubberBandFlag,
        Draw = 1 << 6,
        DrawRubberBand = Draw | RubberBandFlag,
        /// <summary>
        /// Placement built from successive clicks; ContinuePlacement starts a polygon for it, and
        /// GetPlacementShape gives a Polygon or Polyline depending on whether the shape is closed.
        /// </summary>
        ClickToAdd = 1 << 7,
        ClickToAddRubberBand = ClickToAdd | RubberBandFlag,
        /// <summary>
        /// Returned for the text and stamp tools. ContinuePlacement and GetPlacementShape have no
        /// case for it, while BeginTextAnnotationPlacement goes straight to EndPlacement and uses
        /// neither.
        /// </summary>
        Click = 1 << 8,
    }

    #region Private Fields

    /// <summary>
    /// Backing field for ActiveContent; the setter also pushes the new value to RenderElement.
    /// </summary>
    private ICanvasList? _activeContent;
    /// <summary>
    /// Compared at mouse up with the content under the pointer to detect a right-click that starts
    /// and ends on the same item. It is reset in OnMouseUp's finally block so each click is judged
    /// from its own press.
    /// </summary>
    private CanvasDrawingVisual? _mouseDownContent;
    /// <summary>
    /// Compared at mouse up with the release position in screen pixels, so a press and release
    /// within 12 pixels count as a click.
    /// </summary>
    private Point? _mouseDownPoint;
    private Point? _mouseDoubleClickPotentialPoint;
    /// <summary>
    /// Kept across wheel events by BeginSmartScroll and dropped by UndoService_Changed, so the next
    /// scroll after any undo change starts a fresh interaction.
    /// </summary>
    private PaneScrollInteraction? _smartScrollInteraction;
    /// <summary>
    /// Cancelled and disposed when the left or right button is released in a drag or draw mode,
    /// which ends any placement waiting on its token.
    /// </summary>
    private CancellationTokenSource? _mouseInteractionCts;
    #endregion

    /// <summary>
    /// A Transparent background, unlike a null one, makes the whole control area hit-testable in
    /// WPF, so mouse events arrive even where nothing is drawn. RenderElement is created once here
    /// and kept for the control's lifetime.
    /// </summary>
    public CanvasControl()
    {
        Background = Brushes.Transparent;
        RenderElement = new();
        Children.Add(RenderElement);
        FocusVisualStyle = null;
    }

    #region Public Methods

    /// <summary>
    /// Returns identity when there is no canvas context or the control has no bounds. Otherwise the
    /// resolution-sized extent is fitted inside the control bounds, and the scale is viewport size
    /// over fitted size. The offset then moves the fitted rectangle's top-left corner to the canvas
    /// origin. Example: a 1920x1080 viewport fitted to 960x540 at (0,30) gives scale (2,2) and
    /// offset (0,-60), so the control point (0,30) maps to (0,0).
    /// </summary>
    public IScaleTranslateMatrix GetTransformToCanvas()
    {
        var canvasContext = CanvasContext;
        var bounds = Bounds;

        if (canvasContext == null || bounds.IsEmpty)
        {
            return ScaleTranslateMatrix.Identity;
        }

        // Work out the scale from resolution to page viewport extent
        var resolution = canvasContext.Resolution;
        var viewport = canvasContext.Size;
        var resolutionBounds = new Extent(resolution.ToSize());
        var viewportBounds = resolutionBounds.FitWithinBounds(bounds, true);
        var scale = viewport.ToVector() / viewportBounds.Size.ToVector();
        var offset = -viewportBounds.TopLeft.ToVector() * scale;

        return new ScaleTranslateMatrix(scale, offset);
    }

    #endregion

    #region Protected Methods

    /// <summary>
    /// Combines the control-to-canvas transform with the inverse of the content's canvas transform,
    /// so the returned mouse action is expressed in the content item's own coordinates rather than
    /// canvas coordinates.
    /// </summary>
    protected WpfMouseAction GetMouseAtContent(MouseEventArgs e, CanvasDrawing? content)
    {
        if (content == null)
        {
            return null!;
        }

        var actionToCanvas = GetTransformToCanvas();
        var itemTransform = content.Transforms.ToCanvas.Inverse;
        var actionTransform = actionToCanvas.Apply(itemTransform);

        return e.ToMouseAction(this, actionTransform);
    }

    /// <summary>
    /// Grows the point by HitTolerance, which is in canvas units, into a small query extent so thin
    /// shapes can be hit. The first matching visual comes from the active canvas visual, or null
    /// when there is no container or canvas visual.
    /// </summary>
    protected CanvasDrawingVisual? GetContentAtPoint(Point pointAtCanvas, Func<CanvasDrawingVisual, bool> predicate)
    {
        var queryExtentAtCanvas = pointAtCanvas.Expand(HitTolerance);

        return ActiveContainer?.ActiveCanvasVisual?.GetVisualAt(queryExtentAtCanvas, predicate);
    }

    /// <summary>
    /// Get the content at the specified mouse location.
    /// </summary>
    /// <param name="e">The mouse event args.</param>
    /// <param name="actionAtCanvas">The action at the canvas.</param>
    /// <param name="mouseAtScreen">The mouse at the screen in screen pixels.</param>
    protected CanvasDrawingVisual? GetContentAtMouse(MouseEventArgs e, out WpfMouseAction actionAtCanvas, out Point mouseAtScreen)
    {
        // An empty resolution would leave the canvas transform meaningless, so the outputs are
        // given neutral values instead.
        if (CanvasContext == null || CanvasContext.Resolution.IsEmpty)
        {
            // Don't attempt anything when there is nothing to interact with
            actionAtCanvas = WpfMouseAction.None;
            mouseAtScreen = Point.Origin;

            return null;
        }

        // The position is always in canvas coordinates
        var toCanvas = GetTransformToCanvas();
        actionAtCanvas = e.ToMouseAction(this, toCanvas);

        var positionAtCanvas = actionAtCanvas.Position;
        var contentAtCanvas = GetContentAtPoint(positionAtCanvas, IsContentInteractive);

        // Also project the position to screen; actions like ending a mouse drag need this information
        var hasViewModel = TryGetViewModelForInteraction(out var viewModel, out var indicators);
        // Without a view model the screen position falls back to the canvas position through the
        // identity matrix.
        var toScreen = viewModel?.TransformToScreen ?? ScaleTranslateMatrix.Identity;
        mouseAtScreen = actionAtCanvas.Position.Transform(toScreen);

        return contentAtCanvas;
    }

    /// <summary>
    /// Besides the caller's predicate, the item must be interactive, visible and not already in an
    /// interaction. This keeps wheel handling from starting a second interaction on an item that is
    /// mid-edit.
    /// </summary>
    protected CanvasDrawingVisual? GetInteractiveContentAtPoint(Point pointAtCanvas, Func<CanvasDrawingVisual, bool> predicate)
    {
        return GetContentAtPoint(pointAtCanvas, p => IsContentInteractive(p)
            && !p.Item.IsInteracting
            && predicate.Invoke(p));
    }
    #endregion
    #region Presentation Control Overrides

    /// <summary>
    /// Requires the view model's CanvasContext to be non-null, since its settings are read
    /// unconditionally.
    /// </summary>
    protected override void BindViewModel(ICanvasViewModel viewModel)
    {
        base.BindViewModel(viewModel);

        var presentationSettings = viewModel.CanvasContext!.Settings;

        if (viewModel.IsInteractionEnabled)
        {
            // Hit tolerance is taken from settings only when interaction is enabled;
            // HandlePresentationSettingsChanged keeps it current afterwards.
            HitTolerance = presentationSettings.HitTolerance;
            presentationSettings.ToolSettings.ToolChanged += HandleToolChanged;

            var indicators = Indicators ?? new();
            // Removing the handler before adding it means a container reused across bindings never
            // gets the handler twice.
            indicators.IndicatorEdited -= HandleIndicatorEdited;
            indicators.IndicatorEdited += HandleIndicatorEdited;

            Indicators = indicators;
            indicators.ViewModel = viewModel;
            
            // An existing container may already be a child from an earlier binding; it is added
            // only when it has no parent.
            if (indicators.Parent == null)
            {
                Children.Add(indicators);
            }
        }
        else
        {
            var indicators = Indicators;
            // With interaction disabled the container is dropped, so TryGetViewModelForInteraction
            // fails and no placement or context-menu selection runs.
            Indicators = null;

            if (indicators != null)
            {
                Children.Remove(indicators);
            }
        }

        presentationSettings.PropertyChanged += HandlePresentationSettingsChanged;
        viewModel.ContentChanged += HandleContentChanged;
        viewModel.UndoService.Changed += UndoService_Changed;
        // ActiveContent must be set before RefreshContent, because ActiveContainer is derived from
        // ActiveContent on each access.
        ActiveContent = viewModel.Content;
        ActiveContainer?.RefreshContent();

        UpdateCursor();
    }

    /// <summary>
    /// Settings are read from the view model's current CanvasContext, so the handlers detach only
    /// if that context still holds the settings object subscribed in BindViewModel.
    /// </summary>
    protected override void UnbindViewModel(ICanvasViewModel viewModel)
    {
        base.UnbindViewModel(viewModel);

        viewModel.ContentChanged -= HandleContentChanged;
        viewModel.UndoService.Changed -= UndoService_Changed;
        var presentationSettings = viewModel.CanvasContext!.Settings;
        presentationSettings.PropertyChanged -= HandlePresentationSettingsChanged;
        presentationSettings.ToolSettings.ToolChanged -= HandleToolChanged;
    }

    #endregion

    #region Control Overrides

    protected override void OnMouseUp(MouseButtonEventArgs e)
    {
        try
        {
            // If the user is not interacting with the mouse, cancel any interaction that may be otherwise
            // outstanding
            if ((GetCurrentPlacementMode() & (PlacementMode.DragExtent | PlacementMode.Draw)) != 0
                && e.ChangedButton.EqualsAny(MouseButton.Left, MouseButton.Right))
            {
                _mouseInteractionCts?.Cancel();
                _mouseInteractionCts?.Dispose();
                _mouseInteractionCts = null;
            }

            // Without interaction support there is no contextual selection to update; the finally
            // block still resets the press state.
            if (!TryGetViewModelForInteraction(out var viewModel, out _))
            {
                return;
            }

            var contentAtMouse = GetContentAtMouse(e, out var actionAtCanvas, out var mouseAtScreen);

            // The left button is still held, so this release belongs to a gesture in progress and
            // the selection is left alone.
            if (actionAtCanvas.IsLeftButtonDown)
            {
                // No content interaction required
                return;
            }

            // Example: a right press recorded at (100,100) and released at (108,105) is about 9.4
            // pixels away, within 12, so it counts as a click. A release at (120,100) is 20 away
            // and clears the selection.
            var isRightButtonClick = e.ChangedButton == MouseButton.Right;
            var isHitSame = contentAtMouse != null 
                && isRightButtonClick
                && _mouseDownContent == contentAtMouse;
            var hasMovedBelowHitTolerance = isRightButtonClick
                && _mouseDownPoint.HasValue
                && (mouseAtScreen - _mouseDownPoint.Value).Length <= 12;

            // Update selection (note: we don't notify this change; it would be wasted effort
            // due to the debounced undo support, and also the selection change is not 'undoable'.)
            using (viewModel.ContextualContent.BeginNotifySynchronizationScope())
            {
                // The clicked item becomes the contextual content only for a right click with no
                // button still down, on the same item, within the movement limit. Every other
                // release that reaches here clears it, including a left release.
                if (!actionAtCanvas.IsAnyButtonDown && isHitSame && hasMovedBelowHitTolerance)
                {
                    viewModel.ContextualContent.SetItems(contentAtMouse!.Item);
                }
                else
                {
                    viewModel.ContextualContent.Clear();
                }
            }
        }
        finally
        {
            // Runs on every path, including early returns, so a stale press can never match a
            // later release.
            _mouseDownContent = null;
            _mouseDownPoint = null;
            base.OnMouseUp(e);
        }
    }

    protected override void OnLoaded()
    {
        base.OnLoaded();

        // Paired with the removal in OnUnloaded so the handler is attached only while the control
        // is loaded.
        IsVisibleChanged += HandleVisibleChanged;
        UpdateCursor();
    }

    protected override void OnUnloaded()
    {
        IsVisibleChanged -= HandleVisibleChanged;

        base.OnUnloaded();
    }

    #endregion

    #region Private Methods

    /// <summary>
    /// Only an idle timeline drawing under the pointer qualifies. The interaction is begun, zoomed
    /// by the vertical wheel delta around the pointer in item coordinates, and ended at once, which
    /// yields a change object. A false result means the wheel event was not handled here.
    /// </summary>
    private Task<bool> BeginTimelineZoom(Point pointAtCanvas, Vector scrollDeltaAtCanvas, CanvasDrawingVisual visual)
    {
        // Intent: Zoom around the focus point indicated by the mouse while scrolling.
        if (visual.Item is not TimelineDrawing { IsInteracting: false } item
            || !TryGetViewModel(out var viewModel)
            || viewModel.Content is not { } canvasList)
        {
            return Task<bool>.FromResult(false);
        }

        Guard.IsNotNull(item);
        Guard.IsNotNull(visual);

        // Get point and scroll relative to media and perform zoom
        var pointAtItem = pointAtCanvas.Transform(item.Transforms.ToCanvas.Inverse);
        var zoom = item.BeginInteraction<ZoomTimelineInteraction>(visual.CanvasContext);
        var scrollDeltaAtItem = scrollDeltaAtCanvas.Transform(item.Transforms.ToCanvas.Inverse);
        var scrollAmount = scrollDeltaAtItem.Y;
        // Only the Y component of the item-space delta drives the zoom; horizontal wheel movement
        // is ignored.
        var changedScale = zoom.Zoom(scrollAmount, pointAtItem);
        var zoomResult = zoom.End();

        if (!changedScale)
        {
            return Task<bool>.FromResult(false);
        }

        // Tries to merge this zoom into the previous undo action so a run of wheel ticks can form
        // one undo step. When the undo service refuses, a separate undo action is recorded through
        // OnItemEdited.
        var zoomed = viewModel.UndoService.TryAppendToLastAction(
            () => zoomResult.ApplyInitial(canvasList),
            () => zoomResult.ApplyFinal(canvasList),
            UserActionType.ContentMagnify);

        if (!zoomed)
        {
            OnItemEdited(zoomResult, UserActionType.ContentMagnify);
        }

        return Task<bool>.FromResult(true);
    }

    /// <summary>
    /// Same begin, act, end and record pattern as BeginTimelineZoom, but it pans an idle
    /// scrolling-text drawing by the full item-space delta.
    /// </summary>
    private Task<bool> BeginTextScroll(Point pointAtCanvas, Vector scrollDeltaAtCanvas, CanvasDrawingVisual visual)
    {
        // Intent: Scroll the text by the specified amount
        if (visual.Item is not ScrollingTextDrawing { IsInteracting: false } item
            || !TryGetViewModel(out var viewModel)
            || viewModel.Content is not { } canvasList)
        {
            return Task<bool>.FromResult(false);
        }

        Guard.IsNotNull(item);
        Guard.IsNotNull(visual);

        // Get point and scroll relative to media
        var pointAtItem = pointAtCanvas.Transform(item.Transforms.ToCanvas.Inverse);
        var scroll = item.BeginInteraction<PanTextInteraction>(visual.CanvasContext);
        var scrollAmountAtCanvas = scrollDeltaAtCanvas.Transform(item.Transforms.ToCanvas.Inverse);
        // Pan can change the vector through ref. The scroll counts only when Pan reports success
        // and the resulting vector is not zero, so a pan clamped to nothing records no undo step.
        var pannedTextAmount = scroll.Pan(ref scrollAmountAtCanvas) && !scrollAmountAtCanvas.IsEquivalentToZeroVector();
        var panResult = scroll.End();

        if (!pannedTextAmount)
        {
            return Task<bool>.FromResult(false);
        }

        var panned = viewModel.UndoService.TryAppendToLastAction(
            () => panResult.ApplyInitial(canvasList),
            () => panResult.ApplyFinal(canvasList),
            UserActionType.ContentPan);
        if (!panned)
        {
            OnItemEdited(panResult, UserActionType.ContentPan);
        }

        return Task<bool>.FromResult(true);
    }

    /// <summary>
    /// Returns false for a zero delta or an item already interacting, letting the caller treat the
    /// wheel event as unhandled.
    /// </summary>
    private Task<bool> BeginSmartScroll(Point pointAtCanvas, Vector scrollDeltaAtCanvas, CanvasDrawingVisual visual)
    {
        // Intent #1: If the media being scrolled is not split, and the mouse is at the top or bottom
        // of the media, the partial media is scrolled into view, and the media video area is scrolled
        // by the given amount (we assume the visual is a media).
        if (visual.Item is not { IsInteracting: false } item || scrollDeltaAtCanvas.IsEquivalentToZeroVector())
        {
            return Task.FromResult(false);
        }

        if (item is not MediaPane media)
        {
            // When the hit item is not a media pane, an interactive media pane under the same
            // point is searched for, such as a pane behind an annotation.
            visual = GetInteractiveContentAtPoint(pointAtCanvas, p => p.Item is MediaPane);
            if (visual == null)
            {
                return Task.FromResult(false);
            }

            media = (MediaPane)visual.Item;
        }
        item = media;
        Guard.IsNotNull(item);
        Guard.IsNotNull(visual);

        // The scroll is only considered when it is 'abnormal'; we continue the scroll of an active
        // paned item as normal, and we can't manually scroll a split media item.
        // The item must have more than one media item
        if (item.Layout is SplitLayout
            || media?.ActiveMedia is not { } activeMedia
            || (media.ActiveMedia?.RecordSet.MediaSourceRecord?.Parent?.ChildCount ?? 1) == 1
            || !TryGetViewModel(out var viewModel)
            || viewModel.Content is not { } canvasList)
        {
            return Task.FromResult(false);
        }

        var scrollDeltaAtItem = scrollDeltaAtCanvas.Transform(item.Transforms.ToCanvas.Inverse);
        var isUp = scrollDeltaAtItem.Y < 0;
        var isDown = scrollDeltaAtItem.Y > 0;
        var mediaBoundsAtCanvas = activeMedia.Bounds.Transform(activeMedia.Transforms.ToCanvas);
        var itemBoundsAtCanvas = item.Bounds.Transform(item.Transforms.ToCanvas);
        var itemParentBoundsAtCanvas = item.Parent.Bounds.Transform(item.Parent.Transforms.ToCanvas);
        // The pane fills its parent exactly; only then is media overflowing the pane's top or
        // bottom treated as scrolled out.
        var isContainedVertically = itemBoundsAtCanvas.IsEquivalent(itemParentBoundsAtCanvas);
        // Example: pane from 0 to 500 and media bottom at 600 gives scrolledOutBottom. Scrolling
        // up (Y < 0) then pans the media, while scrolling down falls through to the pane scroll.
        var scrolledOutBottom = isContainedVertically && mediaBoundsAtCanvas.Bottom > itemBoundsAtCanvas.Bottom;
        var scrolledOutTop = isContainedVertically && mediaBoundsAtCanvas.Top < itemBoundsAtCanvas.Top;

        if ((isUp && scrolledOutBottom) || (isDown && scrolledOutTop))
        {
            // The media is scrolled out of view
            var drag = activeMedia.BeginInteraction<PanInteraction>(visual.CanvasContext);
            var constrainedScrollDelta = scrollDeltaAtItem;
            // As in BeginTextScroll, the pan counts only if Pan succeeds and the possibly adjusted
            // delta is not zero; otherwise the pane scroll below runs instead.
            var panned = drag.Pan(ref constrainedScrollDelta) && !constrainedScrollDelta.IsEquivalentToZeroVector();
            var panResult = drag.End();

            if (panned)
            {
                var appended = viewModel.UndoService.TryAppendToLastAction(
                    () => panResult.ApplyInitial(canvasList),
                    () => panResult.ApplyFinal(canvasList),
                    UserActionType.TimelinePan);
                if (!appended)
                {
                    OnItemEdited(panResult, UserActionType.TimelinePan);
                }

                return Task.FromResult(true);
            }
        }

        // Intent #2: If the media pane contains the target, scroll within drawing. (This scrolls within the host
        // pane media video area.)
        // Keep the pane scroll interaction alive over multiple events such that the live scroll preserves
        // offset error within 1 line.
        _smartScrollInteraction ??= new();

        var scroll = _smartScrollInteraction;

        // A reused interaction must have been ended by the previous event; finding it active is
        // treated as an unexpected state.
        if (scroll.IsActive)
        {
            Guard.ThrowUnexpected();
        }

        const bool scrollAnimated = true;

        // This overload begins the existing interaction instance on the item rather than creating
        // a new one, which is what lets state carry over between events.
        item.BeginInteraction(scroll, visual.CanvasContext);
        scroll.Scroll(ref scrollDeltaAtItem, scrollAnimated);
        var scrollResult = scroll.End();

        var scrolled = viewModel.UndoService.TryAppendToLastAction(
            () => scrollResult.ApplyInitial(canvasList),
            () => scrollResult.ApplyFinal(canvasList),
            UserActionType.TimelineScrolled);
        if (!scrolled)
        {
            OnItemEdited(scrollResult, UserActionType.TimelineScrolled);
        }

        return Task.FromResult(true);
    }

    // Manages transactional placement of an indicator. Examples:
    // - Adding an annotation
    // - Zooming on media on a separate layer
    async Task<bool> BeginZoomPlacement(Extent boundsAtVisual, CanvasDrawingVisual visual, CancellationToken token)
    {
        // Zoom placement needs the indicator container, so it stops at once when interaction is
        // unavailable or the item does not allow zooming.
        if (!TryGetViewModelForInteraction(out var viewModel, out var indicators))
        {
            return false;
        }

        if (!visual.Item.CanUserZoom)
        {
            return false;
        }

        // Asks for a closed shape, giving a rectangle in drag modes or a polygon in click or draw
        // modes. In modes without placement, GetPlacementShape throws OperationCanceledException,
        // which leaves this method as a cancellation.
        var shape = GetPlacementShape(true, null, null, token);

        shape.FitWithinBounds(boundsAtVisual);

        Log.Info($"Begin zoom placement at {boundsAtVisual.Center}");

        // The rubber band wraps the shape in a proxy visual that is constrained to layout bounds
        // and added under the zoomed visual as a preview.
        var indicator = await indicators.SetRubberBand(shape, visual.Item.Transforms);
        indicator.Target!.Item.IsConstrainedToLayoutBounds = true;
        visual.Children.Add(indicator.Target);

        // We need to wait for the indicator to signal to stop editing
        if (!await ContinuePlacement(indicator, token))
        {
            // Aborted; destroy the work in progress
            CancelPlacement();

            return false;
        }

        // The minimum size is checked in screen pixels by IsPlacementValid, so a tiny accidental
        // drag is discarded rather than committed.
        var minSize = CanvasSettings.MinZoomSize;

        // No placed visual is passed, so IsPlacementValid measures the rubber band's own target
        // instead.
        return EndPlacement(indicator, null, minSize, visual, token);
    }

    /// <summary>
    /// Convenience overload that keeps the fill from the annotation settings.
    /// </summary>
    private Task<bool> BeginAnnotationPlacement<TAnnotation>(AnnotationSettings settings, Extent boundsAtVisual, CanvasDrawingVisual annotatedVisual, CancellationToken token)
        where TAnnotation : Annotation, new()
    {
        return BeginAnnotationPlacement<TAnnotation>(settings, false, boundsAtVisual, annotatedVisual, token);
    }

    /// <summary>
    /// Creates a child annotation of the hit item, gives it a placement shape matching whether its
    /// default shape is closed, and copies the tool settings onto it. It then shows it as a rubber
    /// band or as a pending child, waits for the indicator to finish, and commits or cancels. With
    /// clearFill set, a filled style's fill is cleared after the settings are copied.
    /// </summary>
    private async Task<bool> BeginAnnotationPlacement<TAnnotation>(AnnotationSettings settings, bool clearFill, Extent boundsAtVisual, CanvasDrawingVisual annotatedVisual, CancellationToken token)
        where TAnnotation : Annotation, new()

    {
        if (!TryGetViewModelForInteraction(out var viewModel, out var indicators))
        {
            return false;
        }

        // Cancellation is checked before anything is created, so an already cancelled gesture
        // leaves no pending annotation.
        token.ThrowIfCancellationRequested();

        var annotated = annotatedVisual.Item as AnnotatedDrawing;
        Guard.IsNotNull(annotated);

        if (!annotated.CanHaveChildAnnotations)
        {
            return false;
        }

        var annotation = annotated.CreateChild<TAnnotation>();
        // Passing the default shape lets a matching type be reused, while boundsAtVisual seeds an
        // empty rectangle and fits the result to the starting bounds.
        annotation.Shape = GetPlacementShape(annotation.Shape.IsClosed, annotation.Shape, boundsAtVisual, token);

        settings.CopyTo(annotation, true);

        if (clearFill)
        {
            if (annotation.Style is FilledStyle filled)
            {
                filled.Fill = null!;
            }
        }

        // Check that the annotation can be added to the parent
        if (!annotated.CanHaveAnnotation(annotation))
        {
            return false;
        }

        // Show progressive placement
        Log.Info($"Begin annotation placement at {boundsAtVisual.Center}: {annotation}");
        // Set before editing starts so OnItemEdited skips the edits made during placement, and
        // CancelPlacement or EndPlacement can find the pending annotation.
        NewAnnotation = annotation;
        var currentMode = GetCurrentPlacementMode();

        var isRubberBand = currentMode.HasFlag(PlacementMode.RubberBandFlag);
        var placedVisual = new CanvasDrawingVisual(annotation, CanvasContext!);
        PlacementIndicator indicator;

        // In rubber-band mode only the proxy target is added to the visual tree. EndPlacement
        // later attaches the annotation to its parent and removes the proxy.
        if (isRubberBand)
        {
            indicator = await indicators.SetRubberBand(placedVisual, annotatedVisual.Item.Transforms);
            indicator.Target!.Item.IsConstrainedToLayoutBounds = true;
            annotatedVisual.Children.Add(indicator.Target);
        }
        else
        {
            // Otherwise the real visual and annotation are added at once as a pending child, so
            // CancelPlacement must remove it from its parent on abort.
            annotatedVisual.Children.Add(placedVisual);
            indicator = await indicators.SetPlacement(placedVisual);

            // ... also put this in the item that is being annotated at a 'pending' time 
            annotated.Children.Add(annotation, true);
        }

        // Wait for the indicator to send the appropriate message
        if (!await ContinuePlacement(indicator, token))
        {
            // Aborted; destroy the work in progress
            CancelPlacement();

            return false;
        }

        // The per-tool minimum size from the annotation settings decides whether the finished
        // shape is large enough to keep.
        var minSize = settings.MinSize;

        return EndPlacement(indicator, placedVisual, minSize, annotatedVisual, token);
    }

    // This is a used as a simple placement function
    private bool BeginTextAnnotationPlacement(Extent boundsAtVisual, CanvasDrawingVisual annotatedVisual, CancellationToken token)
    {
        var annotated = annotatedVisual.Item as AnnotatedDrawing;
        Guard.IsNotNull(annotated);

        if (!annotated.CanHaveChildAnnotations)
        {
            return false;
        }

        var textAnnotation = new TextAnnotation();
        ToolSettings?.TextSettings.CopyTo(textAnnotation, true);
        textAnnotation.Text = "";
        var textBoundary = textAnnotation.Shape as TextBoundary;
        Guard.IsNotNull(textBoundary);

        var textMetrics = textBoundary.GetTextMetrics(this);
        var boundsSlice = new Extent(boundsAtVisual.TopLeft, textMetrics.NaturalSize);

        textAnnotation.Shape.FitWithinBounds(boundsSlice);

        Log.Info($"Begin text placement at {boundsAtVisual.Center}: {textAnnotation}");

        NewAnnotation = textAnnotation;

        // Add the new annotation underneath the annotated item
        var placedVisual = new CanvasDrawingVisual(textAnnotation, CanvasContext!);
        annotatedVisual.Children.Add(placedVisual);
        annotated.Children.Add(textAnnotation, true);
        return EndPlacement(null, placedVisual, Size.Empty, annotatedVisual, token);
    }

    /// <summary>
    /// Bridges the indicator's EndEdit event to a task. The result is true only if editing ended
    /// while the token was not cancelled, and false if starting failed or an
    /// OperationCanceledException was thrown.
    /// </summary>
    private async Task<bool> ContinuePlacement(PlacementIndicator indicator, CancellationToken token)
    {
        var tcs = new TaskCompletionSource<bool>();

        // The handler unsubscribes itself on completion. If anything throws, the task still
        // completes with false, so the awaiting placement never hangs on a failed handler.
        void OnEditEnd(object? sender, EventArgs e)
        {
            try
            {
                var cancelled = token.IsCancellationRequested;
                indicator.EndEdit -= OnEditEnd;
                tcs.SetResult(!cancelled);
            }
            catch (Exception ex)
            {
                Log.Handle(ex);
                tcs.SetResult(false);
            }
        }

        indicator.EndEdit += OnEditEnd;

        try
        {
            bool started;

            // The placement mode is read again here from the current tool and Ctrl state to choose
            // how the indicator begins editing.
            switch (GetCurrentPlacementMode())
            {
                case PlacementMode.DragExtent:
                case PlacementMode.DragExtentRubberBand:
                    // A rectangular target starts a corner drag and any other target a vertex
                    // drag, each with its own fixed handle index.
                    started = indicator.IsTargetRectangular
                        ? indicator.BeginCornerDrag(2, token)
                        : indicator.BeginVertexDrag(1, token);
                    break;

                case PlacementMode.Draw:
                case PlacementMode.DrawRubberBand:
                    started = indicator.BeginDrawing(default);
                    break;

                case PlacementMode.ClickToAdd:
                case PlacementMode.ClickToAddRubberBand:
                    started = indicator.BeginPolygon(default);
                    break;

                default:
                    Guard.ThrowUnexpected();
                    started = true;
                    break;
            }

            if (!started)
            {
                return false;
            }

            return await tcs.Task;
        }
        catch (OperationCanceledException)
        {
            return false;
        }
    }

    /// <summary>
    /// Removes the annotation from its parent, logs the outcome and, on success, records an undo
    /// action that includes the former parent. Returns false for null or when removal fails.
    /// </summary>
    private bool EraseAnnotation(Annotation? annotation)
    {
        if (annotation == null)
        {
            return false;
        }

        // The parent is captured before removal, since the undo record needs the drawing the
        // annotation came from.
        var removedFrom = annotation.Parent!;
        var result = annotation.Parent?.Children.Remove(annotation) == true;

        if (result)
        {
            Log.Info($"Erased annotation: {annotation} at {annotation.Bounds}");
        }
        else
        {
            Log.Info($"Erase annotation failed (no parent): {annotation} at {annotation.Bounds}");
        }

        if (result)
        {
            OnItemDeleted(annotation, removedFrom);
        }

        return result;
    }

    /// <summary>
    /// The placed visual wins over the indicator's target. A missing target or zero-size shape is
    /// invalid, and otherwise the shape bounds are projected item to canvas to screen.
    /// </summary>
    private bool IsPlacementValid(PlacementIndicator? indicator, CanvasDrawingVisual? visual, Size minSize)
    {
        if (!TryGetViewModelForInteraction(out var vm, out var indicators))
        {
            return false;
        }

        var target = (ItemVisual<CanvasDrawing>?)visual ?? indicator?.Target;
        var boundsAtItem = target?.Item?.Shape.Bounds ?? default;
        var toCanvas = target?.Item?.Transforms.ToCanvas ?? ScaleTranslateMatrix.Identity;

        if (boundsAtItem.Size.IsEquivalentToZero())
        {
            return false;
        }

        var boundsAtScreen = boundsAtItem.Transform(toCanvas).Transform(vm.TransformToScreen);
        // Invalid only when both sides fall below the minimum. With a 10x10 minimum, a 4x50 screen
        // box passes on its height, while a 4x6 box fails.
        return !((boundsAtScreen.Width < minSize.Width) && (boundsAtScreen.Height < minSize.Height));
    }
    #endregion

    #region Private Methods

    private bool TryGetViewModel(out ICanvasViewModel vm)
    {
        vm = ViewModel;

        return vm != null;
    }

    /// <summary>
    /// Interaction needs all three: interaction enabled, a bound view model and an indicator
    /// container, which exists only while interaction is enabled.
    /// </summary>
    private bool TryGetViewModelForInteraction(out ICanvasViewModel vm, out IndicatorContainer indicators)
    {
        vm = ViewModel;
        indicators = Indicators;

        return IsInteractionEnabled && vm != null && indicators != null;
    }

    /// <summary>
    /// Looks up a resource keyed by the active tool value and converts it to a cursor, using the
    /// arrow when there is no such resource. Any failure is logged and the arrow is set, with a
    /// second failure ignored.
    /// </summary>
    private void UpdateCursor()
    {
        try
        {
            var presentationTool = ActiveTool;
            var cursor = (TryFindResource(presentationTool) as FrameworkElement)?.ToCursor(this)
                ?? Cursors.Arrow;
            Cursor = cursor;
        }
        catch (Exception ex)
        {
            Log.Warning("Failed to set presentation cursor. Using arrow. " + ex);

            try
            {
                Cursor = Cursors.Arrow;
            }
            catch { }
        }
    }

    /// <summary>
    /// Builds a 24x24 hand icon from a template resource, scaled by the UI scale setting (1 when
    /// there is no view model), and renders it into a cursor. The closed or open hand is chosen by
    /// the argument.
    /// </summary>
    private Cursor GetHandCursor(bool closedHand)
    {
        var scale = ViewModel?.AppSettings.UserInterface.UIScale ?? 1;
        var toShow = new Grid()
        {
            LayoutTransform = new ScaleTransform(scale, scale),
        };
        var templateKey = closedHand ? "OblaRo.Template.Icon.HandClosed" : "OblaRo.Template.Icon.HandOpen";
        var presentationCursorTemplate = (ControlTemplate)TryFindResource(templateKey);
        toShow.Children.Add(new Icon() { Width = 24, Height = 24, Template = presentationCursorTemplate });

        return toShow.ToCursor(this);
    }

    private void HandleToolChanged(object? sender, EventArgs e)
    {
        // The cursor follows the tool; the settings may change off this control's thread.
        Dispatcher.InvokeAsyncChecked(UpdateCursor);
    }

    /// <summary>
    /// Drops the work in progress: the new annotation leaves its parent and the placement and
    /// rubber-band indicators are cleared.
    /// </summary>
    private void CancelPlacement()
    {
        var annotation = NewAnnotation;
        NewAnnotation = null;
        annotation?.Parent?.Children.Remove(annotation);
        ClearPlacementIndicators();
    }

    /// <summary>
    /// Commits a placement that is valid for its minimum size: the new annotation joins the
    /// annotated item (a rubber band only showed it through its proxy) and gets an undo record. An
    /// invalid or cancelled placement is cancelled instead.
    /// </summary>
    private bool EndPlacement(PlacementIndicator? indicator, CanvasDrawingVisual? placedVisual, Size minSize, CanvasDrawingVisual parentVisual, CancellationToken token)
    {
        // Cancellation is checked before validity, so a cancelled gesture is discarded even when
        // its shape is large enough.
        if (token.IsCancellationRequested || !IsPlacementValid(indicator, placedVisual, minSize))
        {
            CancelPlacement();
            return false;
        }

        var annotation = NewAnnotation;
        NewAnnotation = null;

        // The rubber band's proxy visual is only a preview; the item's own visual replaces it.
        if (indicator?.Target is { } proxy && proxy != placedVisual)
        {
            parentVisual.Children.Remove(proxy);
        }

        if (annotation is not null)
        {
            // A non-rubber-band annotation already has its parent from placement; only a
            // parentless one is attached now, with the same call that placement uses.
            if (annotation.Parent is null && parentVisual.Item is AnnotatedDrawing annotated)
            {
                annotated.Children.Add(annotation, true);
            }

            // Records the addition for undo only after the annotation is attached and
            // NewAnnotation is cleared.
            OnItemAdded(annotation);
        }

        ClearPlacementIndicators();
        return true;
    }

    /// <summary>
    /// Both indicator resets return tasks that are not awaited; HandleFaulted is attached so their
    /// failures are handled rather than lost.
    /// </summary>
    private void ClearPlacementIndicators()
    {
        if (Indicators is { } indicators)
        {
            indicators.SetPlacement(null).HandleFaulted();
            indicators.ClearRubberBand().HandleFaulted();
        }
    }

    private void HandlePresentationSettingsChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only hit tolerance is mirrored into a field. It is read from the control's current
        // settings rather than from the sender.
        if (e.PropertyName == nameof(ICanvasSettings.HitTolerance))
        {
            var presentationSettings = CanvasSettings;

            if (presentationSettings != null)
            {
                HitTolerance = presentationSettings.HitTolerance;
            }
        }
    }

    private void HandleVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // Visual content may be stale after being hidden, so on becoming visible both the
        // indicators and the active canvas visual are asked to re-render.
        if (IsVisible)
        {
            // Make sure we re-render at an appropriate moment after visibility changed
            Indicators?.InvalidateRender(true);

            var container = ActiveContainer;
            // The container's refresh is queued on its own dispatcher, so it runs after the
            // visibility change has been processed.
            container?.Dispatcher?.InvokeAsync(() =>
            {
                container.ActiveCanvasVisual?.InvalidateRender(true, true);
            });
        }
    }

    private void HandleContentChanged(object? sender, ItemEventArgs<ICanvasList> e)
    {
        // Re-reads the view model's content instead of the event argument; the ActiveContent
        // setter ignores an unchanged value.
        ActiveContent = ViewModel?.Content;
    }

    /// <summary>
    /// Maps the active tool to a placement mode, reading Ctrl state at call time. Example: Redact
    /// gives DragExtentRubberBand, or ClickToAddRubberBand with Ctrl. Line gives DragExtent, or
    /// ClickToAddRubberBand with Ctrl. Zoom gives DragExtent, or ClickToAdd with Ctrl.
    /// </summary>
    private PlacementMode GetCurrentPlacementMode()
    {
        var isKeyboardModifier = Keyboard.Modifiers.HasFlag(ModifierKeys.Control);

        switch (this.ActiveTool)
        {
            case PresentationTool.Text:
                return PlacementMode.Click;

            case PresentationTool.Redact:
            case PresentationTool.Callout:
            case PresentationTool.Highlight:
            case PresentationTool.Obscure:
                return isKeyboardModifier ? PlacementMode.ClickToAddRubberBand : PlacementMode.DragExtentRubberBand;

            case PresentationTool.Line:
                return isKeyboardModifier ? PlacementMode.ClickToAddRubberBand : PlacementMode.DragExtent;

            case PresentationTool.Freehand:
                return PlacementMode.Draw;

            case PresentationTool.Zoom:
                return isKeyboardModifier ? PlacementMode.ClickToAdd : PlacementMode.DragExtent;

            case PresentationTool.Polyline:
            case PresentationTool.FilledPolygon:
                return PlacementMode.ClickToAdd;

            case PresentationTool.Arrow:
            case PresentationTool.Rectangle:
            case PresentationTool.FilledRectangle:
            case PresentationTool.Ellipse:
            case PresentationTool.FilledEllipse:
            case PresentationTool.Focus:
            case PresentationTool.Invert:
            case PresentationTool.CropZoom:
            case PresentationTool.Pan:
            case PresentationTool.EnhanceImage:
                return PlacementMode.DragExtent;

            case PresentationTool.Stamp:
                return PlacementMode.Click;

            // These tools do not place anything, so None makes GetPlacementShape throw
            // OperationCanceledException.
            case PresentationTool.Select:
            case PresentationTool.Magnifier:
            case PresentationTool.LaserPointer:
            case PresentationTool.Spotlight:
            case PresentationTool.Standby:
            case PresentationTool.Restore:
            case PresentationTool.PointerHint:
            case PresentationTool.LandmarkHint:
                return PlacementMode.None;

            default:
                Guard.ThrowUnexpected();
                return PlacementMode.None;
        }
    }

    /// <summary>
    /// Picks a shape type for the current mode and closedness, reusing the existing shape when it
    /// already has that type. The closed cases are listed first, so a closed draw or click shape
    /// becomes a Polygon and an open one a Polyline; drag modes give a Line when open and a
    /// rectangular shape when closed.
    /// </summary>
    private Shape GetPlacementShape(bool isClosed, Shape? existingShape = null, Extent? initialBounds = null, CancellationToken token = default)
    {
        var currentMode = GetCurrentPlacementMode();

        switch (currentMode)
        {
            case PlacementMode.Draw when isClosed:
            case PlacementMode.DrawRubberBand when isClosed:
            case PlacementMode.ClickToAdd when isClosed:
            case PlacementMode.ClickToAddRubberBand when isClosed:
                existingShape = existingShape as Polygon ?? new Polygon();
                break;

            case PlacementMode.Draw:
            case PlacementMode.DrawRubberBand:
            case PlacementMode.ClickToAdd:
            case PlacementMode.ClickToAddRubberBand:
                existingShape = existingShape as Polyline ?? new Polyline();
                break;

            case PlacementMode.DragExtent when isClosed == false:
            case PlacementMode.DragExtentRubberBand when isClosed == false:
                existingShape = existingShape as OblaRo.Drawing.Shapes.Line ?? new OblaRo.Drawing.Shapes.Line();
                break;

            case PlacementMode.DragExtent when isClosed:
            case PlacementMode.DragExtentRubberBand when isClosed:
                var rectangularShape = existingShape as RectangularShape ?? new Rectangle();
                // Only an empty rectangular shape is seeded from the starting bounds; one that
                // already has points keeps them.
                if (rectangularShape.IsEmpty && initialBounds.HasValue)
                {
                    rectangularShape.SetPoints(initialBounds.Value.ToPoints());
                }

                existingShape = rectangularShape;
                break;

            case PlacementMode.None:
            default:
                // No placement is possible in this mode, and the exception unwinds the calling
                // placement as a cancellation.
                throw new OperationCanceledException();
        }

        // Every returned shape is fitted to the starting bounds when they are given.
        if (existingShape != null && initialBounds.HasValue)
        {
            existingShape.FitWithinBounds(initialBounds.Value);
        }

        return existingShape;
    }

    private void OnItemEdited(CanvasChange change, UserActionType actionType, string? actionTargetLabel = null)
    {
        // N.B. Don't record actions on newly placed annotation; i.e. changes made during the editing action
        // are the same as what is recorded in the change
        if (NewAnnotation != null && NewAnnotation.Id == (change as DrawingChange)?.DrawingId)
        {
            return;
        }

        // Edits are dropped silently when there is no view model.
        if (TryGetViewModel(out var viewModel))
        {
            viewModel.AddUndoAction(change,
                new UserAction(actionType, actionTargetLabel));
        }
    }

    private void OnItemAdded(Annotation item)
    {
        if (TryGetViewModel(out var viewModel))
        {
            // Records the new annotation as an added item.
            viewModel.AddUndoAction(item);
        }
    }

    private void OnItemDeleted(Annotation item, AnnotatedDrawing removedFrom)
    {
        if (TryGetViewModel(out var viewModel))
        {
            // The parent is passed so undoing the deletion can put the annotation back where it
            // was.
            viewModel.AddUndoAction(item, removedFrom);
        }
    }

    /// <summary>
    /// Visible interactive items only; an item with no drawing counts as not interactive.
    /// </summary>
    private static bool IsContentInteractive(CanvasDrawingVisual p) =>
        p.Item?.IsInteractive == true && p.IsItemVisible;
    #endregion

    #region Private Methods

    private void HandleIndicatorEdited(object? sender, InteractionChangeEventArgs e)
    {
        // Only annotation edits from the indicators become undo actions, labelled with the
        // drawing's display name. NewAnnotation filtering in OnItemEdited still applies.
        if (e.Drawing is Annotation
            || e.Drawing is AnnotationDrawing)
        {
            OnItemEdited(e.Change, UserActionType.AnnotationChanged, e.Drawing.DisplayName);
        }
    }

    private void UndoService_Changed(object? sender, EventArgs e)
    {
        // The smart scroll interaction is accumulated 'lazily' over the user's actions when
        // they are changed.
        _smartScrollInteraction = null!;
    }
    #endregion

    #region DP Callbacks

    /// <summary>
    /// Forwards the dependency property value to the render element; a value that is not a Brush
    /// becomes null.
    /// </summary>
    private static void OnContentBackgroundChanged(DependencyObject o, DependencyPropertyChangedEventArgs args)
    {
        if (o is CanvasControl view)
        {
            view.RenderElement.ContentBackground = args.NewValue as Brush;
        }
    }

    #endregion

    #region Protected Properties

    protected ICanvasList? ActiveContent
    {
        get => _activeContent;
        set
        {
            ICanvasList? oldValue = default;

            // SetProperty returns false when the value is unchanged, which skips the render update
            // and notification.
            if (!Notifier.SetProperty(ref _activeContent, value, ref oldValue, true))
            {
                return;
            }

            // Invoke runs synchronously on the render element's dispatcher, so the element holds
            // the new content before the property change is raised.
            RenderElement.Dispatcher.Invoke(() =>
            {
                RenderElement.ActiveContent = value;
            });

            OnPropertyChanged(nameof(ActiveContent));
        }
    }

    /// <summary>
    /// Derived from ActiveContent on each read, so it follows content changes with no separate
    /// field.
    /// </summary>
    protected CanvasContainerVisual? ActiveContainer => ActiveContent?.GetCanvasVisual();
    protected ICanvasSettings? CanvasSettings => CanvasContext?.Settings;
    protected CanvasToolSettings? ToolSettings => CanvasSettings?.ToolSettings;
    protected PresentationTool ActiveTool
    {
        // Defaults to Select when there are no settings, which gives PlacementMode.None. Setting
        // the tool without tool settings does nothing.
        get => CanvasSettings?.ToolSettings.Tool ?? PresentationTool.Select;
        set
        {
            if (ToolSettings is { } toolSettings)
            {
                toolSettings.Tool = value;
            }
        }
    }

    /// <summary>
    /// False while a placement is pending, since NewAnnotation is non-null from the start of
    /// placement until it is committed or cancelled.
    /// </summary>
    protected bool CanAddAnnotation => ToolSettings?.IsSelectToolSelected == false && NewAnnotation == null;
    protected bool IsInteractionEnabled => ViewModel?.IsInteractionEnabled == true;
    protected Annotation? NewAnnotation { get; set; }
    #endregion

    #region Nested Properties

    private CanvasElement RenderElement { get; }
    /// <summary>
    /// Null whenever interaction is disabled; TryGetViewModelForInteraction relies on this.
    /// </summary>
    private IndicatorContainer? Indicators { get; set; }
    /// <summary>
    /// In canvas units, because GetContentAtPoint expands a canvas-space point by it.
    /// </summary>
    private Single HitTolerance { get; set; }
    public Brush? ContentBackground { get => (Brush?)GetValue(ContentBackgroundProperty); set => SetValue(ContentBackgroundProperty, value); }

    /// <summary>
    /// A change callback forwards each new value to RenderElement.
    /// </summary>
    public static readonly DependencyProperty ContentBackgroundProperty =
        DependencyProperty.Register(nameof(ContentBackground), typeof(Brush), typeof(CanvasControl),
        new FrameworkPropertyMetadata(null, OnContentBackgroundChanged));

    #endregion
}
