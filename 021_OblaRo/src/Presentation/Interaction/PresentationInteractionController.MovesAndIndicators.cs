using OblaRo.Extensions;
using OblaRo.Graphics;
using OblaRo.Graphics.Interaction;
using OblaRo.Graphics.Composition;
using OblaRo.Graphics.Media;
using OblaRo.Presentation.Commands;
using OblaRo.Presentation.Interaction.HighlightSnap;
using OblaRo.Settings;
using OblaRo.Spatial;
using System;
using System.Collections.Immutable;
using System.Linq;
using static OblaRo.Graphics.Geometry;
using ImageMedia = OblaRo.Graphics.Media.MediaDescriptor.Image;
using Point = OblaRo.Spatial.Point;
using TimeSpan = System.TimeSpan;
namespace OblaRo.Presentation.Interaction;

public partial class PresentationInteractionController : Notifying, IPresentationInteractionController
{
    // Find the topmost media visual the pointer is over and remove the Panes between it and
    //   its stage's content pane, returning its page to the top level.
    private bool TryUnsplitToPane(PointerAction action, CompositionState state,
        ICompositionHost host)
    {
        if (_actionPortal is not null) return false; // contents of a portal aren't pane contents
        var hit = FrameHitTester.HitTest(state.Frame, action.Position, tolerance: 0,
            predicate: v => !v.IsAnnotation());
        if (hit is null || !hit.IsMedia()) return false;

        var panes = state.Composition.Root.FindFirstVisual(v => v.IsPanes());
        if (panes is null || panes.Children.Length <= 1) return false; // already a single pane

        // No containing pane, because the hit sits outside every indexed pane, means nothing to
        // unsplit.
        if (FindContainingPane(state, hit.Id) is not { Index: var index }) return false;

        // If the command doesn't apply, nothing is committed and the press isn't consumed.
        if (_composer.TryApply(state.Composition, new UnsplitPanesCommand(index), out var movedBack))
        {
            AttachCommit(state.Composition, movedBack, host, new UserAction(UserActionType.PanesUnsplit));
            return true;
        }

        return false;
    }
    // The Panes element is a container whose children are its panes; this locates
    //   the pane (and its index) containing a given visual.
    private static (Visual Pane, int Index)? FindContainingPane(CompositionState state, Id<Visual> visualId)
    {
        var panesRoot = state.Composition.Root.FindFirstVisual(v => v.IsPanes());
        if (panesRoot is null) return default;
        foreach (var child in panesRoot.Children)
        {
            // Children without a pane index are skipped, even if they contain the visual.
            if (child.Key.TryGetPaneIndex(out var index) &&
                child.FindVisual(visualId) is not null)
                return (child, index); // found the Pane containing this visual
        }
        return default;
    }
    protected void OnPointerInactive(PointerAction action, CompositionState state,
        ICompositionHost host)
    {
        // Pending stamp commits are flushed before any other gesture commit on release.
        FlushPendingStampCommit(state, host);

        // Left release: commit a drag (teardown of any move state lives inside CommitDrag).
        if (IsPointerMoveActive)
        {
            CommitDrag(state, host);
        }

        // Right release: commit a model camera gesture (orbit, free look, or fp translate).
        //   The gesture leaves no preview; one `ModelCameraPoseCommand` does the durable write.
        CommitCameraGesture(state, host);

        // Release of a click-drag placement turns the preview into its durable command —
        //   unless it's a build tool, there a press-release is just a click that starts a build.
        if (_placer.IsActive && _clickBuild is null)
        {
            // Placement state is cleared only when this release committed a placement; a build
            // tool keeps it for the build.
            CommitPlacement(state, host);
            _placementRubberband = null;
            _freehand = null;
        }

        // Zoom: release commits the camera change — the gesture previews as the
        //   stage zoom while held (`GestureStageZoom`).
        if (_zoom is not null) CommitZoom(state, host);

        // Right-drag page pan: release commits the gesture's camera reset (page camera back
        //   to identity; the command carries what was reset so undo can restore it).
        if (_pan is not null) CommitPagePan(state, host);

        // Popup pan: release commits the portal's content offset as its own document edit.
        if (_popupPan is not null) CommitPopupPan(state, host);

        // These are cleared only after the commits above, because IsPointerMoveActive reads
        // _moveCandidate; clearing it first would skip CommitDrag.
        _moveCandidate = null;
        _marquee = null;
        _lasso = null;
        _portalGesture = null;
        // _actionPortal is deliberately *not* cleared here — it stays live across the whole
        //   click-and-drag that began inside the portal.
        _spacePan = false;

        // The pointer action is cleared last, after every commit and reset above.
        UpdateSnapshot(SetPointerAction(null, state, _snapshot, host));
    }

    #region space-pan mode

    /// <summary>Space held turns the primary mouse button into the canvas-pan button: a
    ///   left-button event (or left-button drag) becomes a right-button pan event, and
    ///   releases carry the tracked button through from the real one. A left press while a
    ///   pan is still underway ends that pan as a right-button release.
    ///   Space releases as soon as the physical button does; the caller owns space.</summary>
    private PointerAction ConvertSpacePan(PointerAction action, CompositionState state)
    {
        if (action.ChangedButton == PointerButton.Left && action.IsLeftButtonDown)
        {
            // A fresh press ends a held pan only when one is actually underway; otherwise it just
            // re-reads the pan modifier.
            if (_spacePan && (_pan is not null || _popupPan is not null || _camera is not null))
            {
                // a fresh press during a held pan ends it: forward the right-button release
                _spacePan = false;
                return new PointerAction(action.Position, isLeftButtonDown: false, action.IsMiddleButtonDown,
                    isRightButtonDown: false, PointerButton.Right,
                    action.ClickCount, action.ScrollDelta, action.Modifiers)
                { Source = action.Source };
            }
            // Whether this press pans depends only on the modifier at press time.
            _spacePan = action.HasPanModifier;
            if (!_spacePan) return action;
        }
        else if (!_spacePan && action.IsLeftDrag && action.HasPanModifier)
        {
            // space is already held, but the mouse went down before space — fresh press; convert,
            //   and hit the portal at the press (the release doesn't hit-test)
            _spacePan = true;
            // Left-button previews are dropped before the press turns into a pan, so no marquee,
            // lasso or drag is left running under it.
            CancelLeftGesturePreviews();
            var converted = ConvertToRightButton(action);
            BeginPopupPan(converted, state);
            // The space-press falls through a popup pan, then a model camera pan, then a page pan;
            // each later one is tried only if the earlier one didn't start.
            if (_popupPan is null) { BeginModelCameraPan(converted, state);
                // The page pan is seeded with the press position so its first delta is measured
                // from the press, not from wherever it last stood.
                if (_camera is null) { BeginPagePan(state); if (_pan is not null) _pan.LastPosition = action.Position; } }
        }
        if (!_spacePan) return action;
        // On the physical release the flag drops, but this event still converts so the pan sees
        // its right-button release.
        if (action.ChangedButton == PointerButton.Left && !action.IsLeftButtonDown)
            _spacePan = false;                      // physical release — the release converts too
        else if (!action.IsLeftButtonDown && action.ChangedButton == PointerButton.None)
        { _spacePan = false; return action; }       // pointer left the surface: drops forwarded
        return ConvertToRightButton(action);
    }

    /// <summary>
    /// Right stays down for every converted event except the left release, which becomes a right
    /// release; other changed buttons pass through unchanged.
    /// </summary>
    private static PointerAction ConvertToRightButton(PointerAction action) => new(
        action.Position,
        isLeftButtonDown: false,
        action.IsMiddleButtonDown,
        isRightButtonDown: action.ChangedButton != PointerButton.Left || action.IsLeftButtonDown,
        action.ChangedButton == PointerButton.Left ? PointerButton.Right : action.ChangedButton,
        action.ClickCount, action.ScrollDelta, action.Modifiers)
    { Source = action.Source };

    #endregion

    /// <summary>Cancel a toolbar press-and-hold preview and the build gestures, leaving any
    ///   pointer-driven camera pan (the page or model pan) untouched. For protect-the-ongoing-
    ///   gesture situations — switching stuff while the right button is mid-pan.</summary>
    private void CancelToolScopedGestures()
    {
        if (_placer.IsActive) _placer.Cancel();
        _clickBuild = null;
        _cropBuild = null;
        _placementRubberband = null;
        _freehand = null;
        _moveCandidate = null;
        _drag = null;
        _marquee = null;
        _lasso = null;
        _zoom = null;
        if (_camera is { IsPan: false }) _camera = null; // orbit's a drag gesture; pans survive
    }

    /// <summary>Cancel the left-button gestures so the button can become the pan button;
    ///   any preview cancel is idempotent, so this runs on gesture starts too.</summary>
    private void CancelLeftGesturePreviews()
    {
        // spares a toolbar press-and-hold preview and the build tools' previews
        //   (only the tool-switch path may cancel those)
        if (_placer.IsActive && _clickBuild is null && _cropBuild is null)
            _placer.Cancel();
        _placementRubberband = null;
        _freehand = null;
        _moveCandidate = null;
        _drag = null;
        _marquee = null;
        _lasso = null;
        _zoom = null;
        _camera = null; // no IsPan guard: after the conversion the left button is no longer a pan
    }

    #region gesture activity tests
    /// <summary>
    /// True while a whole-visual move is underway — the pointer is down and has pressed a move candidate —
    /// so no other selection work should
    /// make a decision this tick.
    /// </summary>
    // A whole-visual move needs a move candidate *and* a drag of kind `Body`; a `Handle` drag
    //   gives the press another meaning and is not a move.
    private bool IsPointerMoveActive =>
        _moveCandidate is not null && _drag is not null && _dragKind == IndicatorDragKind.Body;
    /// <summary>True while <em>any</em> pointer-driven gesture is underway — a whole-visual move,
    /// a marquee or lasso selection, a zoom, a page or popup pan, a placement preview, or a crop
    /// build.</summary>
    private bool IsDragGestureActive =>
        _drag is not null || _placer.IsActive || _marquee is not null ||
        _lasso is not null || _zoom is not null || _pan is not null || _popupPan is not null ||
        _cropBuild is not null;
    #endregion
    #region move handling
    /// <summary>
    /// Routes the left button outside placement: a press picks a move candidate, orbits a model or
    /// starts a marquee/lasso; a drag moves the candidate or grows the selection region; a release
    /// commits the move or orbit.
    /// </summary>
    private void HandleMove(PointerAction action, CompositionState state, ICompositionHost host)
    {
        // The left-press that *starts* a gesture. `IsLeftClick` is the discrete
        // "button went down" event.
        if (action.IsLeftClick)
        {
            var tool = ToolSettings.Tool;
            var select = tool == PresentationTool.Select;
            var callout = tool == PresentationTool.Callout;
            // Only a visual's own box claims a left-press: panes and timeline bands are the
            //   app's own geometry; inside a portal, the portal's layer doesn't catch it either.
            Visual? hover = !(select || callout) ? null
                : _actionPortal is null
                    ? FrameHitTester.HitTest(state.Frame, action.Position, tolerance: HitPadding,
                        predicate: v => !v.IsPane() && !v.IsLinkedPane() && !v.IsTimelineBand())
                    : FrameHitTester.HitTest(state.Frame, action.Position, tolerance: HitPadding,
                        predicate: v => !v.IsPane() && !v.IsLinkedPane() && !v.IsTimelineBand() &&
                            v.Style.Fill is not OblaRo.Graphics.Brush.Portal);
            // the callout tool presses callout popups only; Select presses anything but them
            var popup = hover is { } pressed && pressed.IsCalloutPopup() ? hover : null;
            // The tool must match the pressed kind: Callout keeps only popups, Select drops them;
            // a mismatch leaves no hover.
            if ((popup is not null) != callout) hover = null;
            // Select on a model orbits its camera instead of opening a move session
            if (select && hover is { } model && model.IsModel())
            {
                BeginCameraOrbit(model.Id, action, state);
                // Cleared so the following drag and release feed the orbit rather than a move or
                // region selection.
                _moveCandidate = null;
                _marquee = null;
                _lasso = null;
                return;
            }

            // Media and timeline entries never become move candidates; with Select a press on them
            // starts a region selection instead.
            var move = hover is { } h && !h.IsMedia() && !h.IsTimelineEntry() ? h : null;
            _moveCandidate = move?.Id;
            var selecting = select && move is null;
            // a marquee or lasso begun on a popup selects within that popup
            _regionSelectPortal = selecting ? popup?.Id : null;
            var lassoing = selecting && action.HasAlternateDrawingModeModifier; // alt-drag lassos
            _marquee = selecting && !lassoing ? new RubberbandGesture(action.Position) : null;
            _lasso = lassoing ? new LassoGesture(action.Position) : null;
            // Seeded at the press so the first drag event's displacement counts; BeginPointerMove
            // measures from here.
            _lastMovePosition = action.Position;
            return;
        }

        // A mouse movement while the primary button is down continues the gesture the press started.
        if (action.IsLeftDrag)
        {
            // an orbit accumulates the drag live
            if (_camera is { IsPan: false } orbit)
            {
                orbit.AccumulatedSurfaceDelta += action.Position - orbit.LastPosition;
                orbit.LastPosition = action.Position;
            }
            // A press on a visual: the first movement snapshots it and starts the move,
            //   later ones accumulate the displacement.
            else switch (_moveCandidate)
            {
            case null when _lasso is { } lasso:
                lasso.Add(action.Position); // a lasso drag just draws the loop — no selection until it lassos something
                UpdateLassoSelection(state);
                break;
            case null when _marquee is { } rubberband: // marquee-drag: draw the rectangle and select what it covers
                rubberband.Current = action.Position;
                UpdateMarqueeSelection(state);
                break;
            // The first drag after a press on a visual snapshots it and opens the move session.
            case { } id when _drag is null:
                BeginPointerMove(id, action.Position, state);
                break;
            case { } id when _drag.VisualId == id && _dragKind == IndicatorDragKind.Body:
                _drag.AccumulatedSurfaceDelta += action.Position - _lastMovePosition;
                _lastMovePosition = action.Position;
                break;
            default: break; // IndicatorDragKind.Handle — not a visual move
        }
    }

        // Left button released — the press/drag's done: commit its move, if it became one.
        else if (action.ChangedButton == PointerButton.Left && !action.IsLeftButtonDown)
        {
            // A release that never dragged leaves _drag null, so no move is committed.
            if (IsPointerMoveActive)
            {
                CommitDrag(state, host);
            }
            // a Select-press orbit ends with the left button: push the camera change
            if (_camera is { IsPan: false })
            {
                CommitCameraGesture(state, host);
            }
            _moveCandidate = null;
            _marquee = null;
            _lasso = null;
        }
    }
    #endregion

    private void UpdateMarqueeSelection(CompositionState state)
    {
        if (_marquee is not { } region) return; // nothing in progress
        var pivot = _snapshot.PointerOrigin;

        static bool Selectable(Visual v) => !v.IsMedia() && !v.IsCalloutPopup() && !v.IsPane() &&
            !v.IsLinkedPane() && !v.IsScroller() && !v.IsTimelineBand() && !v.IsTimelineEntry();
        // a marquee inside a popup selects the popup's own visuals, inverse-transformed
        // by the portal — values crop to the layer, so stay inside it
        if (_regionSelectPortal is { } portal)
            if (PopupRegionScope(state, portal) is { } scope && Intersect(region.Bounds, scope.Screen) is { } window)
            {
                // Only the part of the marquee inside the popup layer is mapped into the popup's
                // local space, corner by corner.
                var topLeft = new Point(window.Left, window.Top).Transform(scope.ToRegion);
                var bottomRight = new Point(window.Right, window.Bottom).Transform(scope.ToRegion);
                var within = new Extent(topLeft.X, topLeft.Y, bottomRight.X - topLeft.X, bottomRight.Y - topLeft.Y);
                UpdateSnapshot(_snapshot with
                {
                    Selected = [.. FrameHitTester.HitTestRegion(state.Frame, within, Selectable)],
                    SelectedPortal = portal,
                    SelectionOrigin = pivot
                });
            }
            else UpdateSnapshot(_snapshot with
            {
                Selected = [],
                SelectedPortal = portal,
                SelectionOrigin = pivot
            });
        else UpdateSnapshot(_snapshot with
        {
            Selected = [.. FrameHitTester.HitTestRegion(state.Frame, region.Bounds, Selectable)], SelectedPortal = null,
            SelectionOrigin = pivot,
        });
    }
    
    private void UpdateLassoSelection(CompositionState state)
    {
        // Without area a loop can't enclose anything, so the previous selection stands.
        if (_lasso is not { HasArea: true } lasso) return; // nothing to select with yet
        var pivot = _snapshot.PointerOrigin;

        static bool Selectable(Visual p) => !p.IsMedia() && !p.IsCalloutPopup() && !p.IsPane() &&
            !p.IsLinkedPane() && !p.IsScroller() && !p.IsTimelineBand() && !p.IsTimelineEntry();
        // a lasso inside a popup selects the popup's own visuals, points
        // inverse-transformed by the portal (constrained to the layer's bounds first, so a
        // stroke that straggles over the edge still yields to the visuals it *does* contain)
        if (_regionSelectPortal is { } portal)
            if (PopupRegionScope(state, portal) is { } scope)
            {
                // Each point is clamped to the layer before being mapped, so with a layer spanning
                // x 100–300 a point at x 350 counts as 300.
                var clip = scope.Screen;
                var points = new Point[lasso.Points.Count];
                for (var i = 0; i < points.Length; i++)
                    points[i] = new Point(lasso.Points[i].X.Constrain(clip.Left, clip.Right),
                        lasso.Points[i].Y.Constrain(clip.Top, clip.Bottom)).Transform(scope.ToRegion);
                UpdateSnapshot(_snapshot with
                {
                    Selected = [.. FrameHitTester.HitTestRegion(state.Frame, points, Selectable)],
                    SelectedPortal = portal,
                    SelectionOrigin = pivot
                });
            }
            else UpdateSnapshot(_snapshot with
            {
                Selected = [],
                SelectedPortal = portal,
                SelectionOrigin = pivot
            });
        else UpdateSnapshot(_snapshot with
        {
            Selected = [.. FrameHitTester.HitTestRegion(state.Frame, lasso.Points, Selectable)], SelectedPortal = null,
            SelectionOrigin = pivot,
        });
    }
    #region drawing
    /// <summary>The preview the renderer should show — the placement preview, a crop build's
    /// outline, a lasso or marquee in progress, or a zoom rectangle, in that order; nothing
    /// when no such gesture is underway.</summary>
    private IndicatorAppearance? ActiveIndicator(CompositionState state) =>
        PlacementIndicator(state) ?? CropBuildIndicator() ?? LassoIndicator() ??
        RegionIndicator(_marquee) ?? ZoomIndicator();

    private IndicatorAppearance? PlacementIndicator(CompositionState state)
    {
        if (_placer.Indicator is not { } indicator) return null;
        // a placement inside a portal draws its preview back through the portal's transform
        if (_portalGesture is { } portal && PopupRegionScope(state, portal) is { } scope)
            return indicator with { Geometry = indicator.Geometry.Transform(scope.ToRegion.Invert()) };
        return indicator;
    }

    /// <summary>
    /// A crop build with fewer than two points has nothing to outline yet.
    /// </summary>
    private IndicatorAppearance? CropBuildIndicator() => _cropBuild is null || _cropBuild.PreviewShape() is not Polygon polygon || polygon.Points.Length < 2
        ? null : PlacementIndicators.Outlined(polygon);

    private IndicatorAppearance? LassoIndicator() => _lasso is { HasArea: true } lasso
        ? new IndicatorAppearance(new Polygon([.. lasso.Points]), new Color("#3366ff"), 1, true) : null;

    private static IndicatorAppearance? RegionIndicator(RubberbandGesture? rubberband) => rubberband is { IsEmpty: false } region
        ? new IndicatorAppearance(new OblaRo.Graphics.Geometry.Rectangle(region.Bounds), new Color("#3366ff"), 1, true) : null;

    private IndicatorAppearance? ZoomIndicator() => _zoom?.Rubberband is { IsEmpty: false } region
        ? PlacementIndicators.Outlined(new Rectangle(region.Bounds)) : null;
    #endregion
    private void BeginPointerMove(Id<Visual> id, Point position, CompositionState state)
    {
        var target = state.Composition.Root.FindVisual(id);
        if (target is null) return;
        // Both the visual and its layout must exist; otherwise no move session starts and the
        // candidate just stays pending.
        var layout = state.Frame.GetLayout(id, out var found); if (!found) return;
        // Starting a move resets the commits pending from any earlier drag.
        _pendingCommits = [];
        _dragKind = IndicatorDragKind.Body;
        // A body drag has no handle; -1 marks that.
        _dragHandleIndex = -1;
        // a visual that is part of a multi-selection moves the whole selection as a group
        var group = _snapshot.Selected.Length > 1 && _snapshot.Selected.Any(v => v.Id == id)
            ? BeginGroup(state) : null;
        _drag = new DragState
        {
            VisualId = id,
            OriginalGeometry = EffectiveGeometry(target, layout),
            SurfaceToLocal = layout.SurfaceTransform.Invert(),
            AccumulatedSurfaceDelta = position - _lastMovePosition, Group = group,
            DependentChildren = CaptureDependentChildren(target),
            MaskTracksGeometry = MaskTracksGeometry(target)
        };
        _lastMovePosition = position;
    }
    private void HandlePlacement(PointerAction action, CompositionState state, ICompositionHost host,
        IPlacementFactory factory, bool materialized,
        float? aspect = null, float? lockedHeight = null, Func<Extent, Geometry?>? shape = null,
        Func<Point, Point, Geometry?>? snapper = null)
    {
        // While placing, a left press starts a new preview on the media under the pointer and
        // begins tracking a new rubberband; a left-drag resizes the preview; the release commits it.
        if (action.IsLeftClick)
        {
            // A press on the hovered media begins a placement there.
            if (state.Interaction.HoveredMedia is { } hoverMedia)
            {
                // Begin can decline, so a rubberband is tracked only when the placer actually
                // became active.
                _placer.Begin(hoverMedia.Id, state, factory, materialized);
                if (_placer.IsActive)
                    _placementRubberband = new RubberbandGesture(action.Position);
            }
            // The locked height is reset on every left press, even when no media is under the
            // pointer.
            _placementLockedHeight = null;
        }
        else if (action.IsLeftDrag && _placer.IsActive)
        {
            // Ongoing drag: keep the preview shape tracking the pointer.
            if (_placementRubberband is { } rubberband)
            {
                rubberband.Current = action.Position;
                // A snapped shape owns the gesture outright: no bounding box is applied.
                if (snapper?.Invoke(rubberband.Anchor, rubberband.Current) is { } drawn) { _placer.SetShape(drawn); return; }
                // A locked height takes precedence over an aspect ratio; with neither, the free
                // rubberband bounds are used.
                var extent = lockedHeight is { } locked ? LockHeight(rubberband.Anchor, rubberband.Current, locked)
                    : aspect is { } ratio ? GeometryEditor.ConstrainAspect(rubberband.Anchor, rubberband.Current, ratio)
                    : rubberband.Bounds;
                // If there is no shape function, or it yields null, the plain rectangle is placed.
                _placer.SetShape(shape?.Invoke(extent) ?? new Rectangle(extent));
            }
        }
        // Left release: finish the placement (the shape already tracks the pointer on each move).
        else if (action.ChangedButton == PointerButton.Left && !action.IsLeftButtonDown && _placer.IsActive)
        {
            CommitPlacement(state, host);
            _placementRubberband = null;
        }
    }
    private bool IsSnapEnabled(out HighlightAnnotationSettings settings)
    {
        settings = ToolSettings.HighlightSettings;
        // Snapping needs both the feature flag and a snap mode other than None.
        return Globals.HasFeature_SnappyHighlights && settings.SnapMode != HighlightSnapMode.None;
    }
    /// <summary>
    /// Only image media count as a page; any other media, or none, yields null.
    /// </summary>
    private static ImageMedia? PageOf(Visual? media) =>
        media?.Key.TryGetMediaDescriptor(out var descriptor) == true ? descriptor as ImageMedia : null;

    private void RequestSnapWords(Visual? hoverMedia, PresentationTool tool)
    {
        // Leaving the highlight tool or disabling snapping forgets the requested page, so the next
        // enable requests it again.
        if (tool != PresentationTool.Highlight || !IsSnapEnabled(out var settings)) { _snapRequestedPage = null; return; }
        // Hovering a non-page keeps the last request, so returning to the same page doesn't repeat
        // it.
        if (PageOf(hoverMedia) is not { } page) return;
        // A page is identified by path and page number; the same pair is requested only once in a
        // row.
        if (_snapRequestedPage is { } prior && prior.Path == page.Path &&
            prior.PageNumber == page.PageNumber) return;
        _snapRequestedPage = page;
        _pageWords.Request(page, settings.SnapSource);
    }
}
