/*
 * Drives in-progress edits of presentation visuals: text entry, indicator drags (move, resize,
 * vertex, highlight snapping, popup reshaping) and pans. While a gesture runs, these become
 * presentation patches and extra visuals; composer commands are applied only when it commits.
 * OnIndicatorDrag stores the gesture kind, handle and modifiers in fields that EditedDragGeometry
 * later reads, so they are set before any geometry is derived. Commits leave pending records
 * (_pendingCommits, _pendingPan, _pendingCamera, _pendingTextVisual) that ClearSettledCommit drops
 * once the composition matches or diverges. The pending pan and pending text visual keep being
 * drawn through PanPatches and BuildAdditionalVisuals until then.
 */
using System.Collections.Immutable;
using System.Text.RegularExpressions;
using OblaRo.Graphics;
using OblaRo.Graphics.Composition;
using OblaRo.Graphics.Interaction;
using OblaRo.Graphics.Media;
using OblaRo.Graphics.Text;
using OblaRo.Presentation.Commands;
using OblaRo.Presentation.Interaction.HighlightSnap;
using OblaRo.Services.TextRecognition;
using OblaRo.Settings;
using OblaRo.Spatial;
using Composition = OblaRo.Graphics.Composition.Composition;

namespace OblaRo.Presentation.Interaction;

public partial class PresentationInteractionController : Notifying, IPresentationInteractionController
{
    /// <summary>
    /// A live pan is recomputed from its current state. Only when none is active does a pending
    /// pan's stored fit and mask apply, so the target keeps the committed framing until
    /// ClearSettledCommit drops that record.
    /// </summary>
    private ImmutableArray<VisualPatch> PanPatches()
    {
        var patches = ImmutableArray.CreateBuilder<VisualPatch>();
        if (_pan is { } pan)
        {
            var (fit, mask) = ComputePan(pan);
            patches.Add(new VisualPatch(pan.Target, Layout: fit, ClippingMask: mask));
        }
        else if (_pendingPan is { } pending)
            patches.Add(new VisualPatch(pending.Target, Layout: pending.Fit, ClippingMask: pending.Mask));

        if (_popupPan is { } popupPan)
        {
            var (source, veil) = ComputePopupPan(popupPan);
            patches.Add(new VisualPatch(popupPan.SourceId, Geometry: source));
            // The veil is patched only when the popup pan names a veil and ComputePopupPan
            // returned veil geometry; the source overlay reuses the source geometry unchanged.
            if (popupPan.VeilId is { } veilId && veil is not null)
                patches.Add(new VisualPatch(veilId, Geometry: veil));
            if (popupPan.SourceOverlayId is { } overlayId)
                patches.Add(new VisualPatch(overlayId, Geometry: source));
        }

        return patches.ToImmutable();
    }

    /// <summary>
    /// Collects visuals drawn outside the composition: the placer's preview, a new text annotation
    /// once it has at least one character, and a committed text visual still waiting to appear in
    /// the composition.
    /// </summary>
    private ImmutableArray<AdditionalVisual> BuildAdditionalVisuals()
    {
        var visuals = ImmutableArray.CreateBuilder<AdditionalVisual>();
        if (_placer.PreviewVisual is { } ar) visuals.Add(ar);
        if (_textEdit is { IsNew: true, Text.Length: > 0 } nt)
            visuals.Add(new(BuildTextVisual(nt), nt.ParentId));
        if (_pendingTextVisual is not null) visuals.Add(_pendingTextVisual);
        return visuals.ToImmutable();
    }

    /// <summary>
    /// The anchor is used as is and only the measured size is scaled: text measuring 100 by 20 with
    /// scale (2, 0.5) gives a 200 by 10 extent.
    /// </summary>
    private Geometry.TextBoundary TextEditBoundary(TextEditSession s)
    {
        var size = _textMeasurer.MeasureText(s.Text, s.Format).Size;
        return new Geometry.TextBoundary(s.Text, s.Format, new Extent(s.Anchor.X, s.Anchor.Y, size.Width * s.Scale.X, size.Height * s.Scale.Y));
    }

    /// <summary>
    /// Serves as both the live preview and the committed visual, with the session's id in both,
    /// which lets ClearSettledCommit recognise the committed visual by id.
    /// </summary>
    private Visual BuildTextVisual(TextEditSession s) => new()
    {
        Id = s.VisualId,
        Key = SemanticKeys.Annotation("Text"),
        Geometry = TextEditBoundary(s),
        Style = new Style { Fill = new Brush.SolidColor(s.Color), BlendMode = s.Blend },
        Layout = Layout.Inherited.Instance,
        ZIndex = ZIndexBands.Top(ZIndexBands.MediaBandOf("Text", s.Blend)),
    };

    /// <summary>
    /// Text arriving with no open session is dropped.
    /// </summary>
    private void OnTextEdit(string text)
    {
        if (_textEdit is not { } s) return;
        s.Text = text;
        PublishTextEdit();
    }

    /// <summary>
    /// Publishes null when no session is open, which is how closing a session hides the editor; the
    /// baseline comes from the unscaled measurement.
    /// </summary>
    private void PublishTextEdit() => UpdateSnapshot(_snapshot with
    {
        TextEdit = _textEdit is { } s ? new TextEditState(s.VisualId, s.ParentId, TextEditBoundary(s), s.Color,
            s.Portal, s.Origin, s.Scale, _textMeasurer.MeasureText(s.Text, s.Format).Baseline) : null,
    });

    private void CompleteTextEdit(bool commit, CompositionState state, ICompositionHost host)
    {
        // The session is cleared before any branch runs, so the final PublishTextEdit reports no
        // edit on every path, including a cancel with commit false.
        if (_textEdit is not { } s) return;
        _textEdit = null;
        if (commit)
        {
            // A new session with empty text adds nothing.
            if (s.IsNew)
            {
                if (s.Text.Length > 0)
                {
                    var visual = BuildTextVisual(s);
                    // The add is applied to a copy in which the parent's viewport is frozen, while
                    // AttachCommit still receives the unfrozen composition as its base.
                    var working = ModelViewportFreeze.Apply(_composer, state.Composition, state.Frame, s.ParentId);
                    if (_composer.TryApply(working, new AddVisualCommand(visual, s.ParentId), out var next))
                    {
                        AttachCommit(state.Composition, next, host, new UserAction(UserActionType.AnnotationAdded, "Text"));
                        // The authored commit is pending its settled acknowledgement; the placement route survives until then.
                        _pendingTextVisual = new AdditionalVisual(visual, s.ParentId);
                    }
                    // The tool returns to Select whenever a non-empty new annotation is committed,
                    // even if the composer rejected the add.
                    ToolSettings!.Tool = PresentationTool.Select;
                }
            }
            else if (s.Text.Length == 0)
            {
                // Erasing all text of an existing annotation removes the visual instead of storing
                // an empty boundary.
                if (_composer.TryApply(state.Composition, new RemoveVisualCommand(s.VisualId), out var next))
                    AttachCommit(state.Composition, next, host, new UserAction(UserActionType.AnnotationRemoved, "Text"));
            }
            else
            {
                var boundary = TextEditBoundary(s);
                if (_composer.TryApply(state.Composition, new SetVisualGeometryCommand(s.VisualId, boundary, null), out var next))
                {
                    AttachCommit(state.Composition, next, host, new UserAction(UserActionType.AnnotationChanged, "Text"));
                    // Replaces any earlier pending commits; ClearSettledCommit compares this
                    // boundary with the visual's geometry.
                    _pendingCommits = [new PendingCommit(s.VisualId, boundary)];
                }
            }
        }
        PublishTextEdit();
    }

    private void ClearSettledCommit(CompositionState state)
    {
        // All pending commits clear together, and only once every entry's visual is gone or
        // matches each field that entry recorded; null fields are not compared.
        if (!_pendingCommits.IsEmpty && _pendingCommits.All(p =>
                state.Composition.Root.FindVisual(p.VisualId) is not { } v ||
                ((p.Geometry is null || v.Geometry == p.Geometry) &&
                (p.Layout is null || v.Layout == p.Layout) &&
                (p.ClippingMask is null || v.ClippingMask == p.ClippingMask))))
            _pendingCommits = [];

        if (_pendingPan is { } pendingPan)
        {
            var current = state.Composition.Root.FindVisual(pendingPan.Target);
            var fitMatches = current is null || (current.Layout == pendingPan.Fit && current.ClippingMask == pendingPan.Mask);
            // Three outcomes: the target is gone or shows the requested fit and mask (settled), it
            // shows something other than both the requested and the original values (another
            // change won), or it still shows the original, in which case the record waits. current
            // is non-null here because fitMatches is false.
            var fitChanged = !fitMatches && (current!.Layout != pendingPan.OriginalFit || current.ClippingMask != pendingPan.OriginalMask);
            if (fitMatches || fitChanged)
                _pendingPan = null;
        }

        if (_pendingCamera is { } pending)
        {
            var current = state.Composition.Root.FindVisual(pending.Target);
            // A visual without a content brush counts as having ModelCamera.Default; the same
            // three-way rule as the pan follows.
            var brightness = (current?.Style.Fill as Brush.Content)?.Camera ?? ModelCamera.Default;
            var cameraMatches = current is null || brightness == pending.Camera;
            var cameraChanged = !cameraMatches && brightness != pending.Original;
            if (cameraMatches || cameraChanged)
                _pendingCamera = null;
        }

        // The committed text visual stops being drawn separately once its id exists in the
        // composition.
        if (_pendingTextVisual is { } pendingVisual && state.Composition.Root.FindVisual(pendingVisual.Visual.Id) is not null)
            _pendingTextVisual = null;

        // An open session closes if its parent disappears, or if it edits an existing annotation
        // that disappeared; a new session has no visual yet, so only its parent is checked.
        if (_textEdit is { } session
            && (state.Composition.Root.FindVisual(session.ParentId) is null
                || (!session.IsNew && state.Composition.Root.FindVisual(session.VisualId) is null)))
        {
            _textEdit = null;
            PublishTextEdit();
        }
    }

    private void OnIndicatorDrag(
        IndicatorDragMessage m,
        CompositionState state,
        ICompositionHost host)
    {
        // A drag starts when none is active or the message targets another visual; if BeginDrag
        // refuses, the whole message is ignored and no field below is updated.
        if (_drag is null || _drag.VisualId != m.VisualId)
        {
            var drag = BeginDrag(m, state);
            if (drag is null) return;
            _drag = drag;
            // Each new drag starts with no locked aspect, and hover on any other visual is
            // cleared.
            _resizeAspect = null;
            var hovered = _snapshot.Hovered;
            if (hovered is not null && hovered.Id != m.VisualId)
                UpdateSnapshot(_snapshot with { Hovered = null });
        }

        // Kind, handle and modifiers are refreshed on every message, so pressing or releasing a
        // key mid-drag changes the next computed geometry.
        _dragKind = m.Kind;
        _dragHandleIndex = m.HandleIndex;
        _dragAltMode = m.HasAlternateDrawingModeModifier;
        _dragAngleSnap = m.HasAngleContraintModifier;
        // Runs before this message's delta is added, so a newly locked aspect is measured from the
        // shape as of the previous message.
        UpdateResizeConstraint(m, _drag);
        _drag.AccumulatedSurfaceDelta += m.Delta;

        // Geometry is committed through the authored-change tap only when the gesture
        // commits; continue/preview events drive presentation patches alone so that
        // incremental mutation never accumulates intermediate undo frames.
        if (m.IsCommit)
            CommitDrag(state, host);
    }

    /// <summary>
    /// The angle-constraint modifier inverts the default. Groups, paths, text boundaries and popup
    /// shape edits resize uniformly unless it is held; other shapes do so only while it is held.
    /// Once locked, the aspect stays until the mode flips or a non-resize message arrives.
    /// </summary>
    private void UpdateResizeConstraint(IndicatorDragMessage m, DragState drag)
    {
        if (m.Kind != IndicatorDragKind.Resize)
        {
            _resizeAspect = null;
            return;
        }

        var uniformResize = drag.Group is not null
            || drag.OriginalGeometry is Geometry.Path or Geometry.TextBoundary
            || drag.PopupShapeEdit is not null;
        if (m.HasAngleContraintModifier == uniformResize)
        {
            _resizeAspect = null;
            return;
        }

        if (_resizeAspect is not null)
            return;
        // The aspect comes from an unconstrained preview: bounds of 300 by 150 lock it at 2. A
        // zero-height preview leaves it unlocked, so the next message tries again.
        var preview = drag.Group is { } group
            ? GeometryEditor.ResizeBounds(group.OriginalSurfaceBounds, m.Kind, m.HandleIndex, drag.AccumulatedSurfaceDelta)
            : GeometryEditor.ResizeGeometry(drag.OriginalGeometry, m.Kind, m.HandleIndex,
                drag.AccumulatedSurfaceDelta.Transform(drag.SurfaceToLocal), aspect: null).Bounds;
        if (preview.Height > 0)
            _resizeAspect = preview.Width / preview.Height;
    }

    /// <summary>
    /// Returns null to refuse a drag when the visual or its layout is missing, when a pane is not
    /// the one under pane layout edit or is not anchored, or when a highlight drag finds no snap
    /// context. Pending commits are cleared for any visual that gets this far.
    /// </summary>
    private DragState? BeginDrag(IndicatorDragMessage m, CompositionState state)
    {
        var visual = state.Composition.Root.FindVisual(m.VisualId);
        if (visual is null) return null;
        var layout = state.Frame.GetLayout(m.VisualId, out var found);
        if (!found) return null;
        Layout.Anchored? paneAnchor = null;
        if (VisualExtensions.IsPane(visual))
        {
            if (_snapshot.PaneLayoutEdit?.Id != visual.Id || visual.Layout is not Layout.Anchored anchored) return null;
            paneAnchor = anchored;
        }

        _pendingCommits = [];
        // Group handling applies only to move or resize of a visual that is one of several
        // selected.
        var group = m.Kind is IndicatorDragKind.Move or IndicatorDragKind.Resize
            && _snapshot.Selected.Length > 1
            && _snapshot.Selected.Any(s => s.Id == m.VisualId)
                ? BeginGroup(state) : null;
        SnapEdit? snapEdit = null;
        if (m.Kind == IndicatorDragKind.Highlight && (snapEdit = BeginSnapEdit(m, visual, layout, state)) is null)
            return null;
        // The original geometry and inverse surface transform are captured once, so every message
        // re-derives the result from the start instead of compounding edits. A popup shape edit is
        // prepared only when neither a group nor a snap edit applies.
        return new DragState
        {
            VisualId = m.VisualId,
            OriginalGeometry = EffectiveGeometry(visual, layout),
            SurfaceToLocal = layout.SurfaceTransform.Invert(),
            AccumulatedSurfaceDelta = default,
            Group = group,
            PopupShapeEdit = group is null && snapEdit is null ? BeginPopupShapeEdit(m, visual, state) : null,
            PaneAnchor = paneAnchor,
            DependentChildren = CaptureDependentChildren(visual),
            MaskTracksGeometry = MaskTracksGeometry(visual),
            SnapEdit = snapEdit,
        };
    }

    private SnapEdit? BeginSnapEdit(IndicatorDragMessage m, Visual visual, LayoutResult layout, CompositionState state)
    {
        // Snapping needs the feature enabled, no selected portal, a rectangle-union highlight with
        // rows, and handle 1 or 2.
        if (!Globals.HasFeature_SnappyHighlights || _snapshot.SelectedPortal is not null
            || visual.Geometry is not Geometry.RectangleUnion { HasRows: true } union
            || m.HandleIndex is not (1 or 2))
            return null;
        // The host is the visual whose direct children include this highlight; its page, the
        // page's words and positive local bounds are all required.
        var host = state.Composition.Root.FindFirstVisual(p => p.Children.Any(c => c.Id == visual.Id));
        if (host is null || PageOf(host) is not { } page || !_pageWords.TryGet(page, out var pageWords))
            return null;
        var frame = state.Frame.GetLayout(host.Id, out var found);
        var surface = frame.LocalBounds;
        if (!found || surface.Width <= 0 || surface.Height <= 0)
            return null;
        var prepared = PrepareSnapPage(page, pageWords);
        var turn = QuarterTurn(page);
        // Handle 1 moves the start: the anchor word is sought in the last row and the moving point
        // begins at the first row's top-left. Handle 2 mirrors this.
        var caret = m.HandleIndex == 1;
        var edge = caret ? union.Rows[^1] : union.Rows[0];
        // The anchor row is normalised against the host's bounds: an edge at x 150 in a host
        // spanning x 50 to 250 gives 0.5. The box is then rotated back by the page's quarter turn
        // into page orientation.
        var probe = new NormalizedBox((edge.X - surface.X) / surface.Width, (edge.Y - surface.Y) / surface.Height,
            edge.Width / surface.Width, edge.Height / surface.Height);
        var pageProbe = probe.Rotate(-turn);
        if (HighlightSnapper.WordAt(prepared, pageProbe, last: !caret) is not { } anchor)
            return null;
        var handleSurface = caret ? union.Rows[0].TopLeft : union.Rows[^1].BottomRight;
        return new SnapEdit(prepared, surface, layout.SurfaceTransform, turn, anchor,
            handleSurface.Transform(layout.SurfaceTransform), union.CornerRadius,
            ToolSettings!.HighlightSettings.SnapGapClosing);
    }

    /// <summary>
    /// The handle position is its origin plus the total surface delta, mapped back into page space
    /// and snapped word by word from the anchor. Any failure returns the original geometry, so the
    /// highlight stays as it was rather than jumping.
    /// </summary>
    private static Geometry SnapEditGeometry(DragState drag, SnapEdit edit)
    {
        var handle = new Point(edit.HandleOrigin.X + drag.AccumulatedSurfaceDelta.X,
            edit.HandleOrigin.Y + drag.AccumulatedSurfaceDelta.Y);
        var (probeX, probeY) = ToPageSpace(handle.Transform(edit.PageToSurface.Invert()), edit.PageLocal, edit.Turn);
        var result = HighlightSnapper.Snap(edit.Page, edit.AnchorWord, probeX, probeY,
            HighlightSnapMode.Word, new SnapOptions { GapClosing = edit.GapClosing });
        if (result is null || ToSurfaceUnion(result, edit.PageLocal, edit.PageToSurface, edit.Turn) is not { } union
            || union.Transform(drag.SurfaceToLocal) is not Geometry.RectangleUnion local)
            return drag.OriginalGeometry;
        return local.WithCornerRadius(edit.CornerRadius);
    }

    /// <summary>
    /// Holds only when the mask is non-empty and equal to the geometry.
    /// </summary>
    private static bool MaskTracksGeometry(Visual visual) =>
        visual.ClippingMask is not Geometry.Empty && visual.ClippingMask == visual.Geometry;

    /// <summary>
    /// Only exhibit stickers carry dependent children, and children with empty geometry are
    /// skipped.
    /// </summary>
    private static ImmutableArray<DependentChild> CaptureDependentChildren(Visual visual) =>
        !visual.IsExhibitSticker() || visual.Children.IsEmpty
            ? ImmutableArray<DependentChild>.Empty
            : visual.Children
                .Where(c => c.Geometry is not Geometry.Empty)
                .Select(c => new DependentChild(c.Id, c.Geometry)).ToArray().ToImmutableArray();

    /// <summary>
    /// Each dependent child keeps its place relative to the parent by mapping its original geometry
    /// with the affine from the original to the edited bounds. Nothing is patched when the original
    /// bounds are degenerate.
    /// </summary>
    private static ImmutableArray<VisualPatch> DependentChildPatches(DragState drag, Geometry edited)
    {
        if (drag.DependentChildren.IsEmpty ||
            !TryGetBoundsAffine(drag.OriginalGeometry.Bounds, edited.Bounds, out var affine))
            return ImmutableArray<VisualPatch>.Empty;
        return drag.DependentChildren
            .Select(c => new VisualPatch(c.Id, Geometry: c.Geometry.Transform(affine)))
            .ToArray().ToImmutableArray();
    }

    /// <summary>
    /// Maps one box onto another: from (10, 10, 100, 50) to (20, 10, 200, 100) gives scale 2 and
    /// offsets 20 - 10*2 = 0 and 10 - 10*2 = -10, so the left edge 10 lands on 20 and the right
    /// edge 110 on 220.
    /// </summary>
    private static bool TryGetBoundsAffine(Extent from, Extent to, out Matrix affine)
    {
        if (from.Width <= 0 || from.Height <= 0)
        {
            affine = default;
            return false;
        }
        var sx = to.Width / from.Width;
        var sy = to.Height / from.Height;
        affine = new ScaleTranslateMatrix(new Vector(sx, sy),
            new Vector(to.Left - from.Left * sx, to.Top - from.Top * sy)).ToMatrix();
        return true;
    }

    private PopupShapeEdit? BeginPopupShapeEdit(IndicatorDragMessage m, Visual visual, CompositionState state)
    {
        if (visual.Style.Fill is not Brush.Portal portal) return null;
        if (m.Kind is not (IndicatorDragKind.Move or IndicatorDragKind.Resize or IndicatorDragKind.Vertex)) return null;
        // Move and resize reshape a popup only while alternate mode is held; vertex drags always
        // do, as IsPopupShapeEditActive checks.
        var requiresModifier = m.Kind is IndicatorDragKind.Move or IndicatorDragKind.Resize;
        var region = state.Composition.Root.FindVisual(portal.RegionId);
        if (region is null) return null;
        var layout = state.Frame.GetLayout(visual.Id, out var found);
        if (!found) return null;
        var popupBounds = EffectiveGeometry(visual, layout).Bounds;
        var targetBounds = region.Geometry.Bounds;
        if (popupBounds.Width <= 0 || popupBounds.Height <= 0) return null;
        var sx = targetBounds.Width / popupBounds.Width;
        var sy = targetBounds.Height / popupBounds.Height;
        // The same bounds mapping as TryGetBoundsAffine, carrying the popup's bounds onto the
        // region geometry's bounds.
        Matrix transform = new ScaleTranslateMatrix(new Vector(sx, sy),
            new Vector(targetBounds.Left - popupBounds.Left * sx, targetBounds.Top - popupBounds.Top * sy)).ToMatrix();

        var content = state.Composition.Root.FindVisual(portal.ContentId);
        Id<Visual>? veilId = null;
        Id<Visual>? overlayId = null;
        // The veil and source overlay are looked up only when the portal content exists and the
        // popup's key yields an owner id; the veil must share that owner.
        if (content is not null && SemanticKeyExtensions.TryGetOwnerId(visual.Key, out var ownerId))
        {
            veilId = content.Children.FirstOrDefault(c => c.IsCalloutVeilSparingSource() && SemanticKeyExtensions.TryGetOwnerId(c.Key, out var o) && o == ownerId)?.Id;
            overlayId = FindSourceOverlay(state, ownerId, visual.Id)?.Id;
        }

        return new PopupShapeEdit(transform, region.Id, veilId, overlayId, requiresModifier);
    }

    /// <summary>
    /// Reads _dragAltMode from the latest message, so reshaping can switch on and off within one
    /// drag.
    /// </summary>
    private bool IsPopupShapeEditActive(DragState drag) =>
        drag.PopupShapeEdit is { } popup && (!popup.RequiresModifier || _dragAltMode);

    private Geometry EditedDragGeometry(DragState drag)
    {
        // A highlight drag with a snap edit bypasses the generic editor completely.
        if (_dragKind == IndicatorDragKind.Highlight && drag.SnapEdit is { } snap)
            return SnapEditGeometry(drag, snap);
        var surface = drag.AccumulatedSurfaceDelta;
        // The total surface delta is taken into the visual's local space, and the original
        // geometry is edited with the locked aspect, if any.
        var local = surface.Transform(drag.SurfaceToLocal);
        var edited = GeometryEditor.EditGeometry(drag.OriginalGeometry, _dragKind, _dragHandleIndex, local, _resizeAspect);
        // Axis snapping applies only to vertex drags while the angle-constraint modifier is held.
        if (_dragKind == IndicatorDragKind.Vertex && _dragAngleSnap)
            edited = GeometryEditor.SnapVertexToAxes(edited, _dragHandleIndex);
        return edited;
    }
}
