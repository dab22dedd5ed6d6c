/*
 * Turns pointer actions into shapes, zoom and crop regions, callouts and callout removal, keeping
 * each gesture's progress in controller fields between events. Click-built shapes and freehand
 * strokes feed a shared `_placer` that shows the preview and is committed at completion.
 * Rubberband and polygon gestures record a target media and an outcome, and their completion
 * methods turn the drawn shape into a crop range or a callout. `MapThroughPortal` runs per event
 * and can replace an action with one remapped from a glass popup into the content it shows. It
 * records that popup in `_actionPortal`, which `TryDeleteCallout` reads so a click passed through
 * a popup does not also delete it.
 */
using OblaRo.Graphics;
using OblaRo.Graphics.Animation;
using OblaRo.Graphics.Composition;
using OblaRo.Graphics.Interaction;
using OblaRo.Graphics.Media;
using OblaRo.Graphics.Rendering;
using OblaRo.Presentation.Commands;
using OblaRo.Presentation.Composition;
using OblaRo.Extensions;
using OblaRo.Settings;
using OblaRo.Services;
using OblaRo.Spatial;

namespace OblaRo.Presentation.Interaction;

/// <summary>
/// Translates presentation interaction gestures into model operations.
/// </summary>
public partial class PresentationInteractionController : Notifying, IPresentationInteractionController
{
    /// <summary>
    /// Right-click cancels a build in progress, and a left click starts a build over hovered media
    /// and adds a vertex. A move only updates the preview's trailing cursor.
    /// </summary>
    void HandleClickBuild(PointerAction action, CompositionState state,
        ICompositionHost host, IPlacementFactory factory, bool closed)
    {
        if (action.IsRightClick && _clickBuild != null)
        {
            // The placer and the gesture are cleared together so neither is left active without
            // the other.
            _placer.Cancel();
            _clickBuild = null;
            return;
        }

        if (action.IsLeftClick)
        {
            // Begin only when the click begins a shape.
            if (_clickBuild == null && state.Interaction.HoveredMedia is { } target)
            {
                // Begin may leave the placer inactive, so the gesture is created only when it
                // actually became active.
                _placer.Begin(target.Id, state, factory, materialized: true);
                if (_placer.IsActive)
                {
                    _clickBuild = new ClickBuildGesture { Closed = closed };
                }
            }

            if (_clickBuild is { } gesture && _placer.IsActive)
            {
                // This block also runs on the click that created the gesture, so the first click
                // supplies the first vertex.
                gesture.AddVertex(ConstrainSegment(gesture.LastVertex, action.Position, action));
                _placer.SetShape(gesture.PreviewShape());
            }

            return;
        }

        if (action.IsMove && _clickBuild is { } preview && _placer.IsActive)
        {
            // A move changes only the cursor point, not the vertex list, so the preview shows a
            // trailing segment without committing it.
            preview.SetCursor(ConstrainSegment(preview.LastVertex, action.Position, action));
            _placer.SetShape(preview.PreviewShape());
        }
    }

    /// <summary>
    /// Completes the click-built shape when the gesture is active. Returns
    /// whether anything was completed.
    /// </summary>
    bool TryCompleteClickBuild(CompositionState state, ICompositionHost host)
    {
        // Nothing is completed unless both a gesture exists and the placer is still active.
        if (_clickBuild is not { } gesture || !_placer.IsActive)
        {
            return false;
        }

        // The final shape replaces the preview before the commit, and the gesture is cleared only
        // after the commit.
        _placer.SetShape(gesture.FinalShape());
        CommitPlacement(state, host);
        _clickBuild = null;
        return true;
    }

    /// <summary>
    /// A press starts a stroke over hovered media, each drag appends a point and refreshes the
    /// shape, and the left-button release commits it. A new press replaces any existing stroke
    /// without checking for it.
    /// </summary>
    void HandleFreehand(PointerAction action, CompositionState state,
        ICompositionHost host, IPlacementFactory factory)
    {
        if (action.IsLeftClick)
        {
            // Begin only when the press begins a shape.
            if (state.Interaction.HoveredMedia is { } target)
            {
                _placer.Begin(target.Id, state, factory, materialized: true);
                if (_placer.IsActive)
                {
                    _freehand = new FreehandGesture();
                    _freehand.Add(action.Position);
                }
            }

            return;
        }

        if (action.IsLeftDrag && _freehand is { } gesture && _placer.IsActive)
        {
            gesture.Add(action.Position);
            _placer.SetShape(gesture.Shape());
            return;
        }

        // Finalize on release; the state check stops a stray extra release.
        if (action.ChangedButton == PointerButton.Left &&
            !action.IsLeftButtonDown && _freehand != null && _placer.IsActive)
        {
            _placer.SetShape(_freehand.Shape());
            CommitPlacement(state, host);
            _freehand = null;
        }
    }

    /// <summary>
    /// A press records a rubberband anchor and target, drags move its current corner, and the left
    /// release hands off to `CommitZoom`. For the Zoom and Crop outcomes a press over model media
    /// starts nothing.
    /// </summary>
    void HandleZoom(PointerAction action, CompositionState state, ICompositionHost host,
        RegionOutcome outcome = RegionOutcome.Zoom)
    {
        if (action.IsLeftClick)
        {
            // The press point anchors a rubberband; the action is decided by
            // its extent at release. Occlusion order: visually, the popup
            // card draws above its media, so a press over a popup is not
            // the media underneath even when the frame hit lands on it.
            if (state.Interaction.HoveredMedia is { } media
                && !IsOverCalloutPopup(action, state)
                && !(outcome is RegionOutcome.Zoom or RegionOutcome.Crop && media.IsModel()))
            {
                // The target and outcome are captured at press so the release acts on the media
                // under the press, not on whatever is under the release.
                _zoom = new ZoomGesture
                {
                    Rubberband = new RubberbandGesture(action.Position),
                    Target = media.Id,
                    Outcome = outcome
                };
            }

            return;
        }

        if (action.IsLeftDrag && _zoom is { } gesture)
        {
            // Drags before any accepted press find `_zoom` null and are ignored.
            gesture.Rubberband.Current = action.Position;
            return;
        }

        // The concluding release.
        if (action.ChangedButton == PointerButton.Left && !action.IsLeftButtonDown && _zoom != null)
        {
            CommitZoom(state, host);
        }
    }

    /// <summary>
    /// Clicks place the crop boundary as polygon vertices; completion
    /// mirrors callout capture.
    /// </summary>
    void HandleCropBuild(PointerAction action, CompositionState state,
        RegionOutcome outcome = RegionOutcome.Crop)
    {
        // Right-click drops the vertices and target without committing anything.
        if (action.IsRightClick && _cropBuild != null)
        {
            _cropBuild = null;
            _cropBuildTarget = null;
            return;
        }

        if (action.IsLeftClick)
        {
            // Only the first click creates the build; later clicks skip this block and just add
            // vertices.
            if (_cropBuild == null && state.Interaction.HoveredMedia is { } media
                && !IsOverCalloutPopup(action, state))
            {
                // A model crop needs spatial extent; model callouts do not.
                if (outcome == RegionOutcome.Crop && media.IsModel())
                {
                    // Returning here leaves `_cropBuild` null, so the click adds no vertex; the
                    // Callout outcome accepts model media.
                    return;
                }

                // The boundary is always built closed, whichever outcome it serves.
                _cropBuild = new ClickBuildGesture { Closed = true };
                _cropBuildTarget = media.Id;
                _cropBuildOutcome = outcome;
            }

            if (_cropBuild is { } gesture)
            {
                gesture.AddVertex(ConstrainSegment(gesture.LastVertex, action.Position, action));
            }

            return;
        }

        if (action.IsMove && _cropBuild is { } preview)
        {
            preview.SetCursor(ConstrainSegment(preview.LastVertex, action.Position, action));
        }
    }

    /// <summary>
    /// Returns true whenever a build existed, even if nothing was applied. The state is cleared
    /// before any check, so any completion attempt ends the build.
    /// </summary>
    bool TryCompleteCropBuild(CompositionState state, ICompositionHost host)
    {
        if (_cropBuild is not { } gesture || _cropBuildTarget is not { } target)
        {
            return false;
        }

        var shape = gesture.FinalShape();
        _cropBuild = null;
        _cropBuildTarget = null;
        // Fewer than three points cannot enclose an area; for example, two clicks give a two-point
        // shape that is discarded.
        if (shape is not OblaRo.Graphics.Geometry.Polygon polygon || polygon.Points.Length < 3)
        {
            return true; // consumed, but too small to be a boundary
        }

        if (_cropBuildOutcome == RegionOutcome.Callout)
        {
            // Callouts take the polygon still in surface space; only crops are converted below.
            CommitCallout(target, polygon, state, host);
            return true;
        }

        // Surface → content: the crop range lives in the visual's own
        // normalized viewport.
        var layout = state.Frame.GetLayout(target, out var layoutResolved);
        var rendered = state.Frame.GetRender(target, out var renderResolved);
        if (!layoutResolved || !renderResolved || rendered.HitGeometry is OblaRo.Graphics.Geometry.Empty)
        {
            return true;
        }

        var bounds = rendered.HitGeometry.Bounds;
        if (bounds.Width <= 0 || bounds.Height <= 0)
        {
            return true;
        }

        // The polygon goes from surface into content space, then its extent is divided by the hit
        // bounds' size. For example, with bounds 200×100 and extent 50..150 by 25..75, the range
        // is left 0.25, top 0.25, width 0.5, height 0.5.
        var content = polygon.Transform(layout.SurfaceTransform.Invert());
        var extent = content.Bounds;
        var left = Math.Clamp(extent.Left / bounds.Width, 0f, 1f);
        var top = Math.Clamp(extent.Top / bounds.Height, 0f, 1f);
        var right = Math.Clamp(extent.Right / bounds.Width, 0f, 1f);
        var bottom = Math.Clamp(extent.Bottom / bounds.Height, 0f, 1f);
        // Clamping to 0..1 can collapse an extent lying outside the visual to zero width or
        // height, which is rejected here.
        if (right - left <= 0 || bottom - top <= 0)
        {
            return true;
        }

        var fit = new OblaRo.Graphics.Layout.Fit
        {
            FitRange = new Viewport(new OblaRo.Spatial.Extent(left, top,
                right - left, bottom - top))
        };
        // A refused command leaves the composition untouched, but the build is still reported as
        // consumed.
        if (_composer.TryApply(state.Composition,
                new CropVisualCommand(target, content, fit), out var composition))
        {
            AttachCommit(state.Composition, composition, host,
                new UserAction(UserActionType.PageZoomed), isChange: false);
        }

        return true;
    }

    /// <summary>
    /// Places a callout from a shape drawn over the given media. The popup
    /// is centered on the canvas, enlarged as far as the inset canvas allows,
    /// and grows in from the drawn shape.
    /// </summary>
    void CommitCallout(Id<Visual> mediaId, OblaRo.Graphics.Geometry surfaceShape,
        CompositionState state, ICompositionHost host)
    {
        // The callout needs both the visual whose key head is "overlays" and the media itself; if
        // either is missing, nothing is placed.
        if (state.Composition.Root.FindFirstVisual(
                visual => visual.Key.Head == "overlays") is not { } overlay
            || state.Composition.Root.FindVisual(mediaId) is not { } mediaVisual)
        {
            return;
        }

        var settings = ToolSettings.CalloutSettings;
        var surfaceLayout = state.Frame.GetLayout(mediaId, out var surfaceResolved);
        var overlayLayout = state.Frame.GetLayout(overlay.Id, out var overlayResolved);
        if (!surfaceResolved || !overlayResolved)
        {
            return;
        }

        var shapeBounds = surfaceShape.Bounds;
        if (shapeBounds.Width <= 0 || shapeBounds.Height <= 0)
        {
            return;
        }

        var canvasArea = new OblaRo.Spatial.Extent(
            state.Frame.RenderInfo.Resolution.ToSize()).Inset(48);
        // The scale fits the shape inside the inset canvas; for a 1000×800 area and a 200×100
        // shape it is min(5, 8) = 5, giving a 1000×500 popup.
        var scale = Math.Min(canvasArea.Width / shapeBounds.Width,
            canvasArea.Height / shapeBounds.Height);
        if (scale <= 0)
        {
            return;
        }

        // The corner radius is divided by the scale so that the popup, scaled up by
        // `screenMatrix`, keeps the drawn radius; the source and reference shapes also take this
        // reduced radius.
        if (surfaceShape is OblaRo.Graphics.Geometry.Rectangle rectangle
            && !rectangle.CornerRadius.IsEmpty)
        {
            surfaceShape = new OblaRo.Graphics.Geometry.Rectangle(
                rectangle.Bounds,
                new OblaRo.Spatial.Size(
                    rectangle.CornerRadius.Width / scale,
                    rectangle.CornerRadius.Height / scale));
        }

        var width = shapeBounds.Width * scale;
        var height = shapeBounds.Height * scale;
        // The popup extent is centered on the canvas area's center at the scaled size.
        var final = new OblaRo.Spatial.Extent(
            canvasArea.Center.X - width / 2f,
            canvasArea.Center.Y - height / 2f,
            width, height);
        // Maps the shape's bounds onto `final`: x' = scale·x + (final.Left −
        // shapeBounds.Left·scale), so shapeBounds.Left lands exactly on final.Left.
        var screenMatrix = new ScaleTranslateMatrix(
            new OblaRo.Spatial.Vector(scale, scale),
            new OblaRo.Spatial.Vector(
                final.Left - shapeBounds.Left * scale,
                final.Top - shapeBounds.Top * scale)).ToMatrix();
        var popupId = Id<Visual>.NextId();
        mediaVisual.Key.TryGetMediaDescriptor(out var descriptor);
        // The source shape goes into media content space, while the popup is scaled onto the
        // canvas and then expressed in overlay space.
        var anatomy = CalloutComposer.Create(
            settings,
            mediaId,
            popupId,
            descriptor,
            surfaceShape.Transform(surfaceLayout.SurfaceTransform.Invert()),
            surfaceShape.Transform(screenMatrix)
                .Transform(overlayLayout.SurfaceTransform.Invert()));
        // The create command is applied to the frozen composition, but the commit still uses
        // `state.Composition` as the previous state.
        var composition = ModelViewportFreeze.Apply(_composer, state.Composition, state.Frame, mediaId);
        if (!_composer.TryApply(composition,
                new CreateCalloutCommand(mediaId, anatomy.Source, anatomy.Popup,
                    anatomy.Connector, anatomy.SourceOverlay, anatomy.Veil),
                out var next))
        {
            return;
        }

        // The popup's start geometry is the drawn shape in overlay space, so the entrance runs
        // from the drawn shape to its enlarged form.
        var reference = surfaceShape.Transform(overlayLayout.SurfaceTransform.Invert());
        var startStates = new List<VisualPatch>
        {
            new(anatomy.Popup.Id, reference, null, null, null, 0f, null, null),
            new(anatomy.Source.Id, null, null, null, null, 0f, null, null)
        };
        // Connector, source overlay and veil are optional parts, and each gets a start state only
        // when present.
        if (anatomy.Connector != null)
        {
            startStates.Add(new VisualPatch(anatomy.Connector.Id, null, null, null, null, 0f, null, null));
        }

        if (anatomy.SourceOverlay != null)
        {
            startStates.Add(new VisualPatch(anatomy.SourceOverlay.Id, null, null, null, null, 0f, null, null));
        }

        if (anatomy.Veil != null)
        {
            startStates.Add(new VisualPatch(anatomy.Veil.Id, null, null, null, null, 0f, null, null));
        }

        // Without a transition or a session clock, `WithEntrance` returns `next` unchanged and the
        // start states go unused.
        var entrance = WithEntrance(next, state.Clocks, startStates,
            DrawnCalloutGrow());
        AttachCommit(state.Composition, entrance, host,
            new UserAction(UserActionType.AnnotationAdded, "Callout"),
            isChange: false);
    }

    Transition? DrawnCalloutGrow() => OblaRo.Presentation.Composition.TransitionPolicies
        .Decide(_settings, TransitionOccasion.DrawnCalloutGrow)
        .ToTransition(Easing.Linear, TransitionKind.FromPatch);

    /// <summary>
    /// Replaces the session-clock tracks with one that starts each patched
    /// visual from its start state at the current session position and
    /// animates it with <paramref name="entrance"/>. Other tracks are kept.
    /// </summary>
    internal static OblaRo.Graphics.Composition.Composition WithEntrance(
        OblaRo.Graphics.Composition.Composition composition, ClockSnapshot clocks,
        IReadOnlyList<VisualPatch> startStates, Transition? entrance)
    {
        // A null transition means no entrance, and the start states are ignored.
        if (entrance == null)
        {
            return composition;
        }

        // The first clock keyed Session supplies the start time; without one, no track is built.
        TimeSpan? sessionPosition = null;
        foreach (var info in clocks.Clocks)
        {
            if (info.Key == ClockKeys.Session)
            {
                sessionPosition = info.Position;
                break;
            }
        }

        if (sessionPosition is not { } start)
        {
            return composition;
        }

        var events = new TrackEvent[startStates.Count];
        for (var i = 0; i < startStates.Count; i++)
        {
            // Every patch shares one start time and one transition, so all parts animate together.
            events[i] = new TrackEvent(start, startStates[i], entrance);
        }

        return composition with
        {
            Tracks = [ ..composition.Tracks.Where(t => t.Clock != ClockKeys.Session)
                .Append(new Track { Clock = ClockKeys.Session, Events = [ ..events ] }) ]
        };
    }

    /// <summary>
    /// Returns the action unchanged, or a copy whose position is remapped from a glass popup into
    /// the content it shows, recording the popup used in `_actionPortal`.
    /// </summary>
    PointerAction? MapThroughPortal(PointerAction action, CompositionState state)
    {
        // Recomputed per event so a stale portal never outlives its gesture.
        _actionPortal = null;

        var tool = ToolSettings.Tool;
        // Callout is excluded even if it counts as an annotation tool, so callout drawing never
        // passes through popups.
        var annotating = (tool.IsAnnotationTool() || tool == PresentationTool.Stamp)
            && tool != PresentationTool.Callout;
        var textPlace = action.IsLeftDoubleClick && !IsPointerEffectTool(tool);
        // Tools that neither annotate, select nor place text, and any right-button action, are
        // never remapped.
        if ((!annotating && tool != PresentationTool.Select && !textPlace)
            || action.IsRightButtonDown || action.ChangedButton == PointerButton.Right)
        {
            return action;
        }

        // `_portalGesture` remembers the popup a button gesture started
        // over, so its drag keeps remapping through that popup after the
        // pointer leaves it.
        if (action.IsDrag)
        {
            // Drags are never hit-tested themselves; they remap only through the popup remembered
            // at press.
            if (_portalGesture is { } portal
                && RemapThroughPopup(action, state, portal) is { } remapped)
            {
                _actionPortal = portal;
                return remapped;
            }

            return action;
        }

        // A release with no button left down ends the gesture; it still
        // remaps through the popup the gesture started over.
        if (action.ChangedButton != PointerButton.None && !action.IsAnyButtonDown)
        {
            // The popup is cleared before the remap, so the gesture ends even when the remap
            // fails.
            var held = _portalGesture;
            _portalGesture = null;
            if (held is { } p && RemapThroughPopup(action, state, p) is { } remapped)
            {
                _actionPortal = p;
                return remapped;
            }

            return action;
        }

        // A fresh press forgets any popup held from an earlier gesture.
        if (action.IsLeftClick || action.IsLeftDoubleClick)
        {
            _portalGesture = null;
        }

        // The topmost visual under the pointer, with no padding or filter, must have a portal fill
        // to count as a popup.
        var popup = FrameHitTester.HitTest(state.Frame, action.Position, 0f, null);
        if (popup is not { Style.Fill: OblaRo.Graphics.Brush.Portal })
        {
            return action;
        }

        // A popup whose region or layouts cannot be resolved passes the action through unchanged.
        if (RemapThroughPopup(action, state, popup.Id) is not { } mapped)
        {
            return action;
        }

        if (textPlace)
        {
            // A double-click passes through only onto an annotation it can act on.
            var hit = FrameHitTester.HitTest(state.Frame, mapped.Position, HitPadding,
                visual => !visual.IsPane() && !visual.IsLinkedPane()
                    && visual.Style.Fill is not OblaRo.Graphics.Brush.Portal
                    && visual.Id != _backoutIgnoredVisual);
            if (hit == null || !hit.IsAnnotation() || (!hit.IsTextAnnotation() && !CanErase(hit)))
            {
                return action;
            }
        }
        else if (!annotating)
        {
            // Other gestures pass through only onto content that is not media.
            var hit = FrameHitTester.HitTest(state.Frame, mapped.Position, HitPadding,
                visual => !visual.IsPane() && !visual.IsLinkedPane()
                    && visual.Style.Fill is not OblaRo.Graphics.Brush.Portal);
            if (hit == null || hit.IsMedia())
            {
                return action;
            }
        }

        // Only annotating or Select presses hold the popup for their drag and release; a
        // text-place double-click with another tool holds nothing.
        if (action.IsLeftClick || action.IsLeftDoubleClick)
        {
            _portalGesture = annotating ? popup.Id
                : tool == PresentationTool.Select ? popup.Id
                : null;
        }

        _actionPortal = popup.Id;
        return mapped;
    }

    /// <summary>
    /// Maps linearly from popup bounds to region geometry bounds. For example, with popup bounds
    /// (100,100,400,200) and region (10,20,40,20), the scale is 0.1 and local (300,200) maps to
    /// (30,30).
    /// </summary>
    PointerAction? RemapThroughPopup(PointerAction action, CompositionState state, Id<Visual> popupId)
    {
        var root = state.Composition.Root;
        if (root.FindVisual(popupId) is not { } popup
            || popup.Style.Fill is not OblaRo.Graphics.Brush.Portal portalFill
            || root.FindVisual(portalFill.RegionId) is not { } region)
        {
            return null;
        }

        var popupLayout = state.Frame.GetLayout(popupId, out var popupResolved);
        // The region visual is found by `RegionId`, but the layout that places the mapped point on
        // the surface comes from `ContentId`.
        var regionLayout = state.Frame.GetLayout(portalFill.ContentId, out var regionResolved);
        if (!popupResolved || !regionResolved)
        {
            return null;
        }

        var popupBounds = EffectiveGeometry(popup, popupLayout).Bounds;
        var regionBounds = region.Geometry.Bounds;
        if (popupBounds.Width <= 0 || popupBounds.Height <= 0)
        {
            return null;
        }

        var local = action.Position.Transform(popupLayout.SurfaceTransform.Invert());
        var mapped = new Point(
            regionBounds.Left + (local.X - popupBounds.Left) * (regionBounds.Width / popupBounds.Width),
            regionBounds.Top + (local.Y - popupBounds.Top) * (regionBounds.Height / popupBounds.Height));

        // Only the position changes; buttons, click count, scroll, modifiers and source are copied
        // from the original.
        return new PointerAction(
            mapped.Transform(regionLayout.SurfaceTransform),
            action.IsLeftButtonDown, action.IsMiddleButtonDown, action.IsRightButtonDown,
            action.ChangedButton, action.ClickCount, action.ScrollDelta, action.Modifiers)
        {
            Source = action.Source
        };
    }

    /// <summary>
    /// Surface→region mapping for clipping a freehand gesture to a glass
    /// popup's bubble: the popup's screen extent, and the transform mapping
    /// surface coordinates into portaled-viewport space.
    /// </summary>
    (Extent Screen, Matrix ToRegion)? PopupRegionScope(CompositionState state, Id<Visual> popupId)
    {
        // Builds the same popup-to-region mapping as `RemapThroughPopup`, but as one matrix, and
        // returns null on the same failures.
        var root = state.Composition.Root;
        if (root.FindVisual(popupId) is not { } popup
            || popup.Style.Fill is not OblaRo.Graphics.Brush.Portal portalFill
            || root.FindVisual(portalFill.RegionId) is not { } region)
        {
            return null;
        }

        var popupLayout = state.Frame.GetLayout(popupId, out var popupResolved);
        var regionLayout = state.Frame.GetLayout(portalFill.ContentId, out var regionResolved);
        if (!popupResolved || !regionResolved)
        {
            return null;
        }

        var popupGeometry = EffectiveGeometry(popup, popupLayout);
        var popupBounds = popupGeometry.Bounds;
        var regionBounds = region.Geometry.Bounds;
        if (popupBounds.Width <= 0 || popupBounds.Height <= 0)
        {
            return null;
        }

        var scaleX = regionBounds.Width / popupBounds.Width;
        var scaleY = regionBounds.Height / popupBounds.Height;
        var regionMap = new ScaleTranslateMatrix(
                new OblaRo.Spatial.Vector(scaleX, scaleY),
                new OblaRo.Spatial.Vector(regionBounds.Left - popupBounds.Left * scaleX,
                    regionBounds.Top - popupBounds.Top * scaleY))
            .ToMatrix();

        // The product applies, in order: surface to popup local, popup bounds to region bounds,
        // then the content layout's transform back to surface.
        var toRegion = popupLayout.SurfaceTransform.Invert().Multiply(regionMap)
            .Multiply(regionLayout.SurfaceTransform);
        return (popupGeometry.Transform(popupLayout.SurfaceTransform).Bounds, toRegion);
    }

    /// <summary>
    /// The overlap of two extents, or null when they merely touch or do not
    /// overlap.
    /// </summary>
    static Extent? Intersect(Extent a, Extent b)
    {
        var left = Math.Max(a.Left, b.Left);
        var top = Math.Max(a.Top, b.Top);
        var right = Math.Min(a.Right, b.Right);
        var bottom = Math.Min(a.Bottom, b.Bottom);
        return right > left && bottom > top ? new Extent(left, top, right - left, bottom - top) : null;
    }

    /// <summary>
    /// Removes the whole callout owning the popup under the pointer and drops that popup from the
    /// selection and hover snapshot.
    /// </summary>
    bool TryDeleteCallout(PointerAction action, CompositionState state, ICompositionHost host)
    {
        if (!CanEraseCallouts)
        {
            return false;
        }

        // An action remapped through a popup is aimed at the content inside it, so it must not
        // delete the popup itself.
        if (_actionPortal != null)
        {
            return false;
        }

        if (FrameHitTester.HitTest(state.Frame, action.Position, HitPadding, null) is not { } target
            || !target.IsCalloutPopup()
            || !target.Key.TryGetOwnerId(out var source)
        )
        {
            return false;
        }

        // The removal is keyed by the popup's owner id, so every part of that callout goes
        // together.
        if (!_composer.TryApply(state.Composition, new RemoveCalloutCommand(source), out var composition))
        {
            return false;
        }

        AttachCommit(state.Composition, composition, host,
            new UserAction(UserActionType.AnnotationRemoved, "Callout"), isChange: false);
        // The snapshot is updated only after a successful removal, so it no longer refers to the
        // removed popup.
        UpdateSnapshot(_snapshot with
        {
            Selected = [ .._snapshot.Selected.Where(v => v.Id != target.Id) ],
            Hovered = _snapshot.Hovered?.Id == target.Id ? null : _snapshot.Hovered
        });
        return true;
    }
}
