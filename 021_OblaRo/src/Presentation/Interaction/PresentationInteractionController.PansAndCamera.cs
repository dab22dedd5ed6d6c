/*
 * Handles pointer and wheel gestures that move things inside a presentation composition: panning
 * the source region of a callout popup, scrolling a transcript, panning and zooming the timeline
 * band, panning a cropped page within its fit, and orbiting, panning, dollying or resetting a
 * model's camera. Each Begin method hit-tests or looks up the current frame and stores a gesture
 * record holding the original values. A Compute method then derives new values from that record's
 * accumulated surface delta. The Commit method clears the gesture, applies commands through
 * _composer, attaches the result with an undo label and stores a pending record. Timeline gestures
 * only raise TimelineBandGestureRequested and do not edit the composition here.
 */
using System;
using System.Collections.Immutable;
using System.Linq;
using OblaRo.Graphics;
using Portal = OblaRo.Graphics.Brush.Portal;
using Content = OblaRo.Graphics.Brush.Content;
using Transcript = OblaRo.Graphics.Brush.Transcript;
using OblaRo.Graphics.Composition;
using OblaRo.Graphics.Interaction;
using OblaRo.Graphics.Rendering;
using OblaRo.Presentation.Commands;
using OblaRo.Spatial;
using static OblaRo.Graphics.Geometry;
using static OblaRo.Graphics.Layout;

namespace OblaRo.Presentation.Interaction;

public partial class PresentationInteractionController : Notifying, IPresentationInteractionController
{
    /// <summary>
    /// Starts a drag inside a callout popup that slides the popup's source region across the page.
    /// The popup shows that region of the content.
    /// </summary>
    private void BeginPopupPan(PointerAction action, CompositionState state)
    {
        // Cleared first, so every early return below leaves no half-built gesture behind.
        _popupPan = null;
        var hit = FrameHitTester.HitTest(state.Frame, action.Position);
        // Only a visual filled with a Portal qualifies: its RegionId names the source visual being
        // moved and its ContentId names the page it lies on.
        if (hit?.Style.Fill is not Portal portal) return;
        var source = state.Composition.Root.FindVisual(portal.RegionId);
        if (source is null) return;
        var content = state.Composition.Root.FindVisual(portal.ContentId);
        if (content is null) return;
        var popupLayout = state.Frame.GetLayout(hit.Id, out var popupReady);
        var contentRender = state.Frame.GetRender(portal.ContentId, out var contentReady);
        // Both layouts must be ready, and the content must have non-empty hit geometry, because
        // its bounds become the clamp area for the pan.
        if (!popupReady || !contentReady || contentRender.HitGeometry is Empty) return;

        // The popup's on-screen rectangle, used to convert pointer motion into source-space
        // motion.
        var surface = EffectiveGeometry(hit, popupLayout).Transform(popupLayout.SurfaceTransform).Bounds;
        var page = source.Geometry.Bounds;
        // Guards the division in SurfaceToSourceScale.
        if (surface.Width <= 0 || surface.Height <= 0) return;
        hit.Key.TryGetOwnerId(out var ownerId);

        // The veil is the content child that shares the popup's owner id; it is moved together
        // with the source so the two stay aligned.
        var veil = content.Children.FirstOrDefault(c =>
            c.IsCalloutVeilSparingSource() && c.Key.TryGetOwnerId(out var id) && id == ownerId);
        var overlay = FindSourceOverlay(state, ownerId, hit.Id);

        // Example of the scale: a source 200 wide shown in a popup 400 wide gives 0.5, so a
        // 10-unit drag moves the source 5 units.
        _popupPan = new PopupPanGesture
        {
            SourceId = source.Id, VeilId = veil?.Id, SourceOverlayId = overlay?.Id,
            OriginalSource = source.Geometry, OriginalVeil = veil?.Geometry,
            PageBounds = contentRender.HitGeometry.Bounds,
            SurfaceToSourceScale = new Vector(page.Width / surface.Width, page.Height / surface.Height),
            LastPosition = action.Position,
        };
    }

    /// <summary>
    /// True for any Portal hit, even one that BeginPopupPan would reject because its layout is not
    /// ready or its bounds are empty.
    /// </summary>
    private bool IsOverCalloutPopup(PointerAction action, CompositionState state)
    {
        var hit = FrameHitTester.HitTest(state.Frame, action.Position);
        return hit?.Style.Fill is Portal;
    }

    /// <summary>
    /// On a press over a callout popup, brings it to the front as its own undo step. Proxy layouts
    /// are skipped. If the command does not apply, the state is returned unchanged.
    /// </summary>
    private CompositionState RaiseCalloutOnPress(
        PointerAction action, CompositionState state, ICompositionHost host)
    {
        var hit = FrameHitTester.HitTest(state.Frame, action.Position);
        if (hit is null || !hit.IsCalloutPopup() || hit.Layout is Proxy) return state;
        var origin = state.Composition;
        if (!_composer.TryApply(origin, new ArrangeVisualCommand(hit.Id, ArrangeDirection.ToFront), out var updated))
            return state;
        AttachCommit(origin, updated, host, new UserAction("Bring Callout To Front"), transient: false);
        return state with { Composition = updated };
    }

    /// <summary>
    /// Finds another Portal under the "overlays" container that has the same owner. This excludes
    /// the popup itself. CommitPopupPan gives it the same geometry as the source.
    /// </summary>
    private Visual? FindSourceOverlay(
        CompositionState state, Id<Visual> ownerId, Id<Visual> popupId)
    {
        var overlays = state.Composition.Root.FindFirstVisual(v => v.Key.Head == "overlays");
        return overlays?.Children.FirstOrDefault(c =>
            c.Id != popupId
            && c.Style.Fill is Portal
            && c.Key.TryGetOwnerId(out var id) && id == ownerId);
    }

    /// <summary>
    /// The source moves opposite to the drag, so the content seen through the popup follows the
    /// pointer. Each axis is clamped so the source bounds stay inside PageBounds.
    /// </summary>
    private static (Geometry popup, Geometry? veil) ComputePopupPan(PopupPanGesture pan)
    {
        // The delta is the total since the press, so every sample is computed again from
        // OriginalSource rather than added step by step.
        var dx = -pan.AccumulatedSurfaceDelta.X * pan.SurfaceToSourceScale.X;
        var dy = -pan.AccumulatedSurfaceDelta.Y * pan.SurfaceToSourceScale.Y;

        var bounds = pan.OriginalSource.Bounds;
        // Example: source spanning 50 to 150 on a page spanning 0 to 400 allows dx from -50 to
        // 250.
        var clampedX = ClampSafe(dx, pan.PageBounds.Left - bounds.Left, pan.PageBounds.Right - bounds.Right);
        var clampedY = ClampSafe(dy, pan.PageBounds.Top - bounds.Top, pan.PageBounds.Bottom - bounds.Bottom);
        var move = Matrix.CreateTranslationMatrix(new Vector(clampedX, clampedY));

        return (pan.OriginalSource.Transform(move), pan.OriginalVeil?.Transform(move));
    }

    /// <summary>
    /// When the source is larger than the page on an axis, min exceeds max and Math.Clamp would
    /// throw; returning 0 keeps that axis still instead.
    /// </summary>
    private static float ClampSafe(float value, float min, float max)
        => min > max ? 0f : Math.Clamp(value, min, max);

    /// <summary>
    /// Applies the final pan to the source, then the veil, then the overlay. Each command builds on
    /// the previous result, and all the edits that succeed form one undo step.
    /// </summary>
    private void CommitPopupPan(CompositionState state, ICompositionHost host)
    {
        if (_popupPan is not { } pan) return;
        _popupPan = null;
        var (source, veil) = ComputePopupPan(pan);
        // A drag that moved nothing adds no undo step.
        if (source == pan.OriginalSource) return;

        var origin = state.Composition;
        var pendingBuilder = ImmutableArray.CreateBuilder<PendingCommit>();
        var current = origin;

        if (_composer.TryApply(current, new SetVisualGeometryCommand(pan.SourceId, source, null), out var s))
        {
            current = s;
            pendingBuilder.Add(new PendingCommit(pan.SourceId, source, null, null));
        }
        if (pan.VeilId is { } veilId && veil is not null)
        {
            if (_composer.TryApply(current, new SetVisualGeometryCommand(veilId, veil, null), out var v))
            {
                current = v;
                pendingBuilder.Add(new PendingCommit(veilId, veil, null, null));
            }
        }
        if (pan.SourceOverlayId is { } overlayId)
        {
            // The overlay receives the source's new geometry, not a separate translation of its
            // own.
            if (_composer.TryApply(current, new SetVisualGeometryCommand(overlayId, source, null), out var o))
            {
                current = o;
                pendingBuilder.Add(new PendingCommit(overlayId, source, null, null));
            }
        }
        // If every command failed, nothing is attached and _pendingCommits stays as it was.
        if (pendingBuilder.Count > 0)
        {
            AttachCommit(origin, current, host, new UserAction(UserActionType.AnnotationMoved, "Callout Source"), transient: false);
            _pendingCommits = pendingBuilder.ToImmutable();
        }
    }

    /// <summary>
    /// Wheel scrolling of a manually scrolled transcript. It returns true whenever such a
    /// transcript exists, so the wheel is consumed even when the delta is zero or the command
    /// fails.
    /// </summary>
    private bool TryScrollTranscriptText(Vector offset, CompositionState state, ICompositionHost host)
    {
        var transcript = FindManualTranscript(state);
        if (transcript is null) return false;

        const float pointsPerTextLine = 120f;
        const float textLinesPerScreenLine = 3f;
        // Example: offset.Y of -120 gives -(-1) × 3 = 3 lines forward; +120 scrolls back 3 lines.
        var delta = -(offset.Y / pointsPerTextLine) * textLinesPerScreenLine;
        if (delta != 0
            && _composer.TryApply(
                state.Composition,
                new ScrollTranscriptTextCommand(transcript.Id, delta),
                out var updated))
        {
            // Transient, so a burst of wheel notches is not recorded as a step per notch.
            AttachCommit(
                state.Composition,
                updated,
                host,
                new UserAction(UserActionType.TranscriptScrolled),
                transient: true);
        }
        return true;
    }

    /// <summary>
    /// Only visible direct children of the root are searched, and the first match wins.
    /// </summary>
    private static Visual? FindTimelineBand(CompositionState state)
        => state.Composition.Root.Children.FirstOrDefault(c => c.IsTimelineBand() && c.IsVisible);

    /// <summary>
    /// Whether <paramref name="surfacePosition"/> hits the timeline band,
    /// expressing it in the band's local space.
    /// </summary>
    private static bool TryHitTimelineBand(
        Point surfacePosition, CompositionState state, out Matrix surfaceToLocal, out Point local)
    {
        // The outputs are defaulted so callers get defined values when the method returns false.
        surfaceToLocal = default;
        local = default;
        var band = FindTimelineBand(state);
        if (band is null) return false;
        var layout = state.Frame.GetLayout(band.Id, out var layoutReady);
        // An empty layout or a point outside the band's surface bounds counts as a miss.
        if (!layoutReady || layout.SurfaceBounds.IsEmpty
            || !layout.SurfaceBounds.Contains(surfacePosition))
            return false;
        // The inverse of the band's surface transform maps surface points into band-local
        // coordinates.
        surfaceToLocal = layout.SurfaceTransform.Invert();
        local = surfacePosition.Transform(surfaceToLocal);
        return true;
    }

    private bool TryPressTimelineBand(
        PointerAction action, CompositionState state, ICompositionHost host)
    {
        if (!TryHitTimelineBand(action.Position, state, out var surfaceToLocal, out _))
            return false;

        // A press on an entry chip shows its scene; any press on the band is
        // absorbed and clears the pending selection gestures.
        var entry = FrameHitTester.HitTest(state.Frame, action.Position, HitPadding,
            v => v.IsTimelineEntry());
        // Entries are hit-tested with HitPadding, so a press slightly outside a small chip still
        // selects its scene.
        if (entry?.TimelineEntrySceneId() is { } sceneId)
            TimelineBandGestureRequested?.Invoke(this,
                new TimelineBandGesture(host, TimelineBandGestureKind.ShowScene, sceneId, 0f));

        _moveCandidate = null;
        _marquee = null;
        _lasso = null;
        return true;
    }

    /// <summary>
    /// Records the band's inverse transform at press time; later drags reuse it rather than looking
    /// it up again.
    /// </summary>
    private void BeginTimelinePan(PointerAction action, CompositionState state)
    {
        _timelinePan = null;
        if (!TryHitTimelineBand(action.Position, state, out var surfaceToLocal, out _)) return;
        _timelinePan = new TimelinePanGesture
        {
            SurfaceToLocal = surfaceToLocal,
            LastPosition = action.Position,
        };
    }

    private void DragTimelinePan(PointerAction action, ICompositionHost host)
    {
        if (_timelinePan is not { } pan) return;
        // Only the x component in band-local space is reported, since the band pans horizontally.
        var delta = (action.Position - pan.LastPosition).Transform(pan.SurfaceToLocal).X;
        pan.LastPosition = action.Position;
        // Moves with no horizontal change neither raise an event nor mark the pan as moved.
        if (delta == 0) return;
        pan.Moved = true;
        TimelineBandGestureRequested?.Invoke(this,
            new TimelineBandGesture(host, TimelineBandGestureKind.Pan, default, delta));
    }

    private void EndTimelinePan(ICompositionHost host)
    {
        if (_timelinePan is not { } pan) return;
        _timelinePan = null;
        // A final zero-delta event is sent only if some pan delta was sent, so a plain click on
        // the band ends silently.
        if (pan.Moved)
            TimelineBandGestureRequested?.Invoke(this,
                new TimelineBandGesture(host, TimelineBandGestureKind.Pan, default, 0f, IsFinal: true));
    }

    private bool TryZoomTimelineBand(
        PointerAction action, CompositionState state, ICompositionHost host)
    {
        if (!TryHitTimelineBand(action.Position, state, out var surfaceToLocal, out var local))
            return false;

        // One zoom step per wheel notch, about the pointer's local x.
        var notch = Math.Sign(action.ScrollDelta.Y);
        // Math.Sign reduces any wheel delta to -1, 0 or 1, so fast scrolling still zooms one step
        // per event. The call returns true over the band even with no notch.
        if (notch != 0)
            TimelineBandGestureRequested?.Invoke(this,
                new TimelineBandGesture(host, TimelineBandGestureKind.Zoom, default, 0f, local.X, notch));
        return true;
    }

    /// <summary>
    /// Only a transcript whose Transcript fill has a non-null ManualLineOffset is targeted; others
    /// are not scrolled by these gestures.
    /// </summary>
    private static Visual? FindManualTranscript(CompositionState state)
        => state.Composition.Root.FindFirstVisual(v =>
            v.IsTranscriptText() && v.Style.Fill is Transcript { ManualLineOffset: not null });

    private void BeginTranscriptPan(PointerAction action, CompositionState state)
    {
        _textPan = null;
        var transcript = FindManualTranscript(state);
        // The second test rebinds the fill as transcriptStyle; FindManualTranscript has already
        // checked its type.
        if (transcript is null || transcript.Style.Fill is not Transcript transcriptStyle) return;

        var layout = state.Frame.GetLayout(transcript.Id, out var layoutReady);
        if (!layoutReady || layout.SurfaceBounds.IsEmpty) return;
        // Math.Max keeps zero visible lines from dividing by zero. Example: 300 surface units over
        // 10 lines gives 30 per line.
        var surfaceLineHeight = layout.SurfaceBounds.Height / Math.Max(1, transcriptStyle.VisibleLines);
        if (surfaceLineHeight <= 0) return;

        _textPan = new TranscriptPanGesture
        {
            Target = transcript.Id,
            SurfaceLineHeight = surfaceLineHeight,
            LastPosition = action.Position,
        };
    }

    private void DragTranscriptPan(PointerAction action, CompositionState state, ICompositionHost host)
    {
        if (_textPan is not { } pan) return;
        // Grabbing the text and pulling it up reveals later lines.
        var deltaLines = (pan.LastPosition.Y - action.Position.Y) / pan.SurfaceLineHeight;
        pan.LastPosition = action.Position;
        if (deltaLines != 0
            && _composer.TryApply(
                state.Composition,
                new ScrollTranscriptTextCommand(pan.Target, deltaLines),
                out var updated))
        {
            // The composition before the first successful step is kept, while Attached tracks the
            // latest result, so the whole drag can be treated as one change.
            pan.Origin ??= state.Composition;
            pan.Attached = updated;
            // Attached directly instead of through AttachCommit, so each move adds no undo step.
            host.Attach(updated, AttachMode.PreserveClocks);
        }
    }

    /// <summary>
    /// Starts panning the view of a hovered media visual laid out with Fit, moving its visible
    /// window across the page.
    /// </summary>
    private void BeginPagePan(CompositionState state)
    {
        _pan = null;
        if (state.Interaction.HoveredMedia is not { } media) return;
        var hit = state.Composition.Root.FindVisual(media.Id);
        // Media without a Fit layout cannot be panned this way.
        if (hit?.Layout is not Fit { FitRange: var fitRange } fit) return;
        var normalized = fitRange.NormalizedViewBounds;
        var hasMask = !hit.ClippingMask.Bounds.IsEmpty;
        // A fit that shows the whole page has nothing to pan over.
        if (normalized.Left <= 0.001f && normalized.Top <= 0.001f
            && normalized.Right >= 0.999f && normalized.Bottom >= 0.999f)
            return;
        if (normalized.Width <= 0 || normalized.Height <= 0) return;

        var layout = state.Frame.GetLayout(media.Id, out var layoutReady);
        var render = state.Frame.GetRender(media.Id, out var renderReady);
        if (!layoutReady || !renderReady) return;

        // The page size: derived from the mask when cropped, else the rendered bounds.
        var pageSize = hasMask
            ? new Size(hit.ClippingMask.Bounds.Width / normalized.Width,
                       hit.ClippingMask.Bounds.Height / normalized.Height)
            : render.HitGeometry.Bounds.Size;
        if (pageSize.Width <= 0 || pageSize.Height <= 0) return;

        _pan = new PanGesture
        {
            Target = media.Id,
            OriginalFit = fit,
            OriginalMask = hit.ClippingMask,
            PageSize = pageSize,
            SurfaceToLocal = layout.SurfaceTransform.Invert(),
        };
    }

    /// <summary>
    /// Converts the drag into a shift of the normalized view window and moves the crop mask by the
    /// same amount in page units.
    /// </summary>
    private static (Fit fit, Geometry mask) ComputePan(PanGesture pan)
    {
        // Dragging right moves the window left, hence the negated local delta.
        var local = pan.AccumulatedSurfaceDelta.Transform(pan.SurfaceToLocal);
        var normalized = pan.OriginalFit.FitRange.NormalizedViewBounds;
        // Clamped so the window stays within 0 to 1. Example: left 0.2 and right 0.7 allow -0.2 to
        // 0.3; a 40-unit drag on a 400-wide page gives -0.1.
        var deltaX = Math.Clamp(-local.X / pan.PageSize.Width,
            -normalized.Left, 1f - normalized.Right);
        var deltaY = Math.Clamp(-local.Y / pan.PageSize.Height,
            -normalized.Top, 1f - normalized.Bottom);

        var fit = pan.OriginalFit with
        {
            FitRange = new Viewport(new Extent(
                normalized.X + deltaX, normalized.Y + deltaY,
                normalized.Width, normalized.Height))
        };

        // An Empty mask is kept as it is; any other mask is translated so the crop follows the
        // window.
        var mask = pan.OriginalMask is Empty
            ? pan.OriginalMask
            : pan.OriginalMask.Transform(Matrix.CreateTranslationMatrix(
                new Vector(deltaX * pan.PageSize.Width, deltaY * pan.PageSize.Height)));
        return (fit, mask);
    }

    private void CommitPagePan(CompositionState state, ICompositionHost host)
    {
        if (_pan is not { } pan) return;
        _pan = null;
        var (fit, mask) = ComputePan(pan);
        // A drag that changed neither the fit nor the mask adds no undo step.
        if (fit == pan.OriginalFit && mask == pan.OriginalMask) return;
        var origin = state.Composition;
        if (_composer.TryApply(origin, new CropVisualCommand(pan.Target, mask, fit), out var updated))
        {
            AttachCommit(origin, updated, host, PanAction(state, pan.Target), transient: false);
            // Keeps both the new and the original values so the committed pan can be referred to
            // after the gesture ends.
            _pendingPan = new PendingPan(pan.Target, fit, mask, pan.OriginalFit, pan.OriginalMask);
        }
    }

    private void BeginCameraOrbit(Id<Visual> modelId, PointerAction action, CompositionState state)
        => BeginCameraGesture(modelId, action, state, isPan: false);

    /// <summary>
    /// Starts a pan of the hovered model's view: the center of interest
    /// follows the pointer across the camera's screen plane.
    /// </summary>
    private void BeginModelCameraPan(
        PointerAction action, CompositionState state)
    {
        _camera = null;
        if (state.Interaction.HoveredMedia is not { } media || !media.IsModel()) return;

        // Pan only applies to hovered media that is a model; the orbit path takes its model id
        // from the caller instead.
        BeginCameraGesture(media.Id, action, state, isPan: true);
    }

    private void BeginCameraGesture(
        Id<Visual> modelId, PointerAction action, CompositionState state, bool isPan)
    {
        // Without a ready, non-empty layout no gesture is created, because SurfaceSize would be
        // meaningless.
        var surfaceLayout = state.Frame.GetLayout(modelId, out var layoutReady);
        if (!layoutReady || surfaceLayout.SurfaceBounds.IsEmpty) return;

        _camera = new CameraGesture
        {
            Target = modelId,
            Original = CurrentCamera(state, modelId),
            SurfaceSize = surfaceLayout.SurfaceBounds.Size,
            IsPan = isPan,
            LastPosition = action.Position,
        };
    }

    /// <summary>
    /// The camera as the next gesture sample must see it: the still-pending
    /// value for this model when there is one, else the composition's.
    /// </summary>
    private ModelCamera CurrentCamera(CompositionState state, Id<Visual> modelId)
    {
        if (_pendingCamera is { } pending && pending.Target == modelId) return pending.Camera;
        // Falls back to ModelCamera.Default when the visual is missing, its fill is not Content,
        // or its camera is null.
        return (state.Composition.Root.FindVisual(modelId)?.Style.Fill as Content)?.Camera
            ?? ModelCamera.Default;
    }

    private static ModelCamera ComputeCamera(CameraGesture gesture)
    {
        // The delta is the total since the press, so every sample starts again from the original
        // camera.
        var delta = gesture.AccumulatedSurfaceDelta;
        var start = gesture.Original;
        if (gesture.IsPan)
        {
            // The surface height spans about 2.3 × the eye distance of model
            // space, so the center of interest moves with the cursor.
            var modelUnitsPerSurfaceUnit = 2.3f
                * start.Distance / Math.Max(gesture.SurfaceSize.Height, 1f);
            return start with
            {
                PanX = start.PanX - delta.X * modelUnitsPerSurfaceUnit,
                PanY = start.PanY + delta.Y * modelUnitsPerSurfaceUnit,
            };
        }
        // Dragging right decreases yaw; dragging down increases pitch,
        // which stops short of the poles.
        return start with
        {
            Yaw = start.Yaw - delta.X / Math.Max(gesture.SurfaceSize.Width, 1f)
                * OrbitDegreesPerSurfaceSpan,
            Pitch = Math.Clamp(start.Pitch
                + delta.Y / Math.Max(gesture.SurfaceSize.Height, 1f)
                * OrbitDegreesPerSurfaceSpan,
                -89f, 89f),
        };
    }

    /// <summary>
    /// The camera patch of the active gesture, else of the pending commit.
    /// </summary>
    private ImmutableArray<VisualPatch> CameraPatches()
    {
        // A live gesture takes precedence, so the preview follows the pointer before anything is
        // committed.
        if (_camera is { } gesture)
            return [new VisualPatch(gesture.Target, Camera: ComputeCamera(gesture))];
        if (_pendingCamera is { } pending)
            return [new VisualPatch(pending.Target, Camera: pending.Camera)];
        return ImmutableArray<VisualPatch>.Empty;
    }

    private void CommitCameraGesture(CompositionState state, ICompositionHost host)
    {
        if (_camera is not { } gesture) return;
        // Cleared before applying, so a failed command still ends the gesture.
        _camera = null;

        var camera = ComputeCamera(gesture);
        // A pure click on the page orbits nothing: skip the undo step.
        if (camera == gesture.Original) return;

        var origin = state.Composition;
        if (_composer.TryApply(origin, new SetVisualCameraCommand(gesture.Target, camera), out var updated))
        {
            AttachCommit(origin, updated, host, new UserAction(UserActionType.ModelCameraMoved), transient: false);
            // CurrentCamera returns this pending value for the model, so the next gesture starts
            // from the camera just committed.
            _pendingCamera = new PendingCamera(gesture.Target, camera, gesture.Original);
        }
    }

    /// <summary>
    /// Wheel zoom on the model under the pointer: scales the eye distance
    /// multiplicatively per notch (the center of interest holds; pan moves
    /// that). Committed transiently, like the transcript's scroll.
    /// </summary>
    private bool TryWheelDolly(Vector offset, CompositionState state, ICompositionHost host)
    {
        if (state.Interaction.HoveredMedia is not { } media || !media.IsModel()) return false;
        if (_camera is not null) return true; // a drag owns the camera

        // 120 wheel units count as one notch; smaller deltas give fractional notches and a
        // proportionally smaller zoom.
        var notches = offset.Y / 120f;
        if (notches == 0) return true;

        var current = CurrentCamera(state, media.Id);
        // Example: with three notches the distance is multiplied by DollyFactorPerNotch cubed,
        // then kept within 0.005 to 100.
        var distance = Math.Clamp(
            current.Distance * MathF.Pow(DollyFactorPerNotch, notches),
            0.005f, 100f);
        // At a clamp limit the distance no longer changes, so nothing is committed.
        if (distance == current.Distance) return true;

        var camera = current with { Distance = distance };
        var origin = state.Composition;
        if (_composer.TryApply(origin, new SetVisualCameraCommand(media.Id, camera), out var updated))
        {
            AttachCommit(origin, updated, host, new UserAction(UserActionType.ModelCameraZoomed), transient: true);
            // Successive notches compound from this pending value through CurrentCamera, even
            // before the composition reflects it.
            _pendingCamera = new PendingCamera(media.Id, camera, current);
        }
        return true;
    }

    /// <summary>
    /// Resets the viewpoint of the model under the pointer as its own undo
    /// step; returns whether the press was consumed.
    /// </summary>
    private bool TryResetModelCamera(
        PointerAction action, CompositionState state, ICompositionHost host)
    {
        // Annotations are excluded, so a model beneath an annotation can still be reset.
        var hit = FrameHitTester.HitTest(state.Frame, action.Position,
            predicate: v => !v.IsAnnotation());
        if (hit is null || !hit.IsModel()) return false;

        var camera = CurrentCamera(state, hit.Id);
        // Returning false lets the press fall through to other handling when the camera is already
        // at its default.
        if (camera == ModelCamera.Default) return false; // already home

        var origin = state.Composition;
        if (_composer.TryApply(origin, new SetVisualCameraCommand(hit.Id, ModelCamera.Default), out var updated))
        {
            AttachCommit(origin, updated, host, new UserAction("Reset Camera"), transient: false);
            _pendingCamera = new PendingCamera(hit.Id, ModelCamera.Default, camera);
            return true;
        }
        return false;
    }
}
