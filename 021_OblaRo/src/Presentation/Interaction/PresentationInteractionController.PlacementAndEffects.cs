/*
 * Handles pointer-driven placement of highlights, stamps, text and lines on page visuals, plus the
 * spotlight and magnifier pointer effects. Highlight snapping maps pointer points from the surface
 * into the active parent's normalized, unrotated page space. It snaps them to recognized words
 * there, then maps the snapped rows back to surface rectangles. Stamp and line placement share
 * `_placer` and `_placementRubberband`: a click begins, a drag reshapes and a release commits,
 * though an unscaled stamp only records a deadline in `_pendingStampCommit`. Effect resizing keeps
 * `_effectResize` and `_effectHold` so that `EffectCenter` can pin the effect to its grab point.
 */
using OblaRo.Extensions;
using OblaRo.Graphics;
using OblaRo.Graphics.Composition;
using OblaRo.Graphics.Interaction;
using OblaRo.Graphics.Media;
using OblaRo.Graphics.Text;
using OblaRo.Logging;
using OblaRo.Services;
using OblaRo.Settings;
using OblaRo.Spatial;
using TextRecognition = OblaRo.Services.TextRecognition;
using System;
using System.Collections.Immutable;
using System.Linq;

namespace OblaRo.Presentation.Interaction;

public partial class PresentationInteractionController : Notifying, IPresentationInteractionController
{
   /// <summary>
   /// Returns null when there is no active parent, no page image, no recognized words, an unmapped
   /// or degenerate layout, or no snap. Otherwise both points are inverted from surface into local
   /// space, normalized and unrotated, snapped, and the resulting rows are carried back to the
   /// surface.
   /// </summary>
   private Geometry? TrySnapHighlight(CompositionState state, Point anchor, Point current,
      HighlightAnnotationSettings settings)
   {
      Id<Visual>? parent = _placer.ActiveParent;
      if (parent is not { } parentId)
         return null;

      MediaDescriptor.Image? page = PageOf(state.Composition.Root.FindVisual(parentId));
      // Without recognized words for this page, no snapping is attempted;
      // RequestSnapWordsForSelection is what asks for them.
      if (page == null || !_pageWords.TryGet(page, out TextRecognition.PageWords words))
         return null;

      HighlightSnap.SnappablePage snapPage = PrepareSnapPage(page, words);

      LayoutResult layout = state.Frame.GetLayout(parentId, out bool mapped);
      Extent bounds = layout.LocalBounds;
      // A zero or negative extent would divide by zero when ToPageSpace normalizes against these
      // bounds.
      if (!mapped || bounds.Width <= 0f || bounds.Height <= 0f)
         return null;

      Matrix surfaceInverted = layout.SurfaceTransform.Invert();

      // The highlight turns with its page, so its normalized space reverses that turn.
      int turn = QuarterTurn(page);

      var (ax, ay) = ToPageSpace(anchor.Transform(surfaceInverted), bounds, turn);
      var (cx, cy) = ToPageSpace(current.Transform(surfaceInverted), bounds, turn);

      HighlightSnap.SnapResult? result = HighlightSnap.HighlightSnapper.Snap(snapPage, ax, ay, cx, cy,
         settings.SnapMode, new HighlightSnap.SnapOptions { GapClosing = settings.SnapGapClosing });

      if (result == null)
         return null;

      // Only a change in the snapped first/last word pair is traced, so pointer moves that keep
      // the same range log nothing more.
      if (SnapTrace && (result.FirstWord, result.LastWord) != _snapTraced)
      {
         _snapTraced = (result.FirstWord, result.LastWord);
         TraceSnap(page, turn, (ax, ay), (cx, cy), result);
      }

      return ToSurfaceUnion(result, bounds, layout.SurfaceTransform, turn);
   }

   /// <summary>
   /// Caches the snappable page by reference identity of the words object and rebuilds it only when
   /// a different PageWords instance arrives. The page argument takes no part in the key and is
   /// used only for tracing.
   /// </summary>
   private HighlightSnap.SnappablePage PrepareSnapPage(MediaDescriptor.Image page, TextRecognition.PageWords words)
   {
      if (!ReferenceEquals(_snapWords, words) || _snapPage == null)
      {
         _snapWords = words;
         _snapPage = HighlightSnap.SnappablePage.From(words);
         if (SnapTrace)
            TraceSnapPage(page, words, _snapPage);
      }

      return _snapPage;
   }

   private static int QuarterTurn(MediaDescriptor.Image page)
   {
      // Rounds to the nearest multiple of 90: 100° gives 1.11, then 1, then 90; -80° gives -90.
      // MathF.Round sends midpoints to even, so 135° gives 180 but 45° gives 0.
      return (int)MathF.Round(page.RotationDegrees / 90f) * 90;
   }

   private static Geometry.RectangleUnion? ToSurfaceUnion(HighlightSnap.SnapResult result, Extent local,
      Matrix pageToSurface, int turn)
   {
      // Each row is rotated by the page's turn back into local normalized space, scaled by the
      // local bounds, offset by their origin and then transformed to the surface. For local bounds
      // (10,20,200,400), a row at X=0.1, Y=0.2, W=0.5, H=0.05 becomes the box (30,100,100,20).
      var rows = ImmutableArray.CreateBuilder<Extent>(result.Rows.Count);
      foreach (TextRecognition.NormalizedBox row in result.Rows)
      {
         TextRecognition.NormalizedBox localRow = row.Rotate(turn);
         float width = localRow.Width * local.Width;
         float height = localRow.Height * local.Height;
         // Rows that collapse to zero width or height are dropped rather than producing empty
         // rectangles.
         if (width <= 0f || height <= 0f)
            continue;

         var box = new Extent(local.X + localRow.X * local.Width, local.Y + localRow.Y * local.Height, width, height);
         rows.Add(box.Transform(pageToSurface));
      }

      // Null when every row was dropped, so the caller shows no snapped shape.
      return rows.Count == 0 ? null : new Geometry.RectangleUnion(rows.ToImmutable(), default);
   }

   private void RequestSnapWordsForSelection(CompositionState state)
   {
      // Only a single selected visual, outside any portal, whose geometry is a rectangle union
      // with rows, qualifies for a word request.
      Visual? union = _snapshot.Selected.Length == 1 && _snapshot.SelectedPortal == null &&
                      _snapshot.Selected[0].Geometry is Geometry.RectangleUnion { HasRows: true }
                         ? _snapshot.Selected[0]
                         : null;

      // Forgetting the remembered union means reselecting it later triggers a fresh request.
      if (union == null || !Globals.HasFeature_SnappyHighlights)
      {
         _snapSelectedUnion = null;
         return;
      }

      // The same union is still selected, so its words were already requested.
      if (_snapSelectedUnion == union.Id)
         return;

      // Recorded before the parent lookup, so a union with no containing visual is not retried
      // until the selection changes.
      _snapSelectedUnion = union.Id;

      // The visual that directly holds the union as a child is the placement whose page words are
      // requested.
      Visual? placement = state.Composition.Root.FindFirstVisual(p => p.Children.Any(c => c.Id == union.Id));
      if (placement == null)
         return;

      MediaDescriptor.Image? page = PageOf(placement);
      if (page != null)
         _pageWords.Request(page, ToolSettings.HighlightSettings.SnapSource);
   }

   private static void TraceSnapPage(MediaDescriptor.Image page, TextRecognition.PageWords words,
      HighlightSnap.SnappablePage snapPage)
   {
      // Builds one log entry with a header, then one line per text line giving its normalized box,
      // block, paragraph, word range and words.
      var report = new System.Text.StringBuilder(
         $"snap page {page.Path} p{page.PageNumber}: {words.WordCount} words on {snapPage.Lines.Count} lines " +
         $"in {snapPage.Blocks.Count} blocks from {words.Source}, gutter {snapPage.GutterWidth:F4}");

      foreach (HighlightSnap.SnappablePage.Line line in snapPage.Lines)
      {
         report.Append($"\n  L{line.Index} y={line.Box.Y:F4} b={line.Box.Bottom:F4} x={line.Box.X:F4} r={line.Box.Right:F4} " +
                       $"k{line.Block} p{line.Paragraph} w{line.FirstWord}..{line.LastWord}: " +
                       string.Join(' ', line.Words.Select(w => w.Text)));
      }

      Log.Info(report.ToString(), LogAspect.HighlightSnap);
   }

   private static void TraceSnap(MediaDescriptor.Image page, int turn, (float X, float Y) anchor,
      (float X, float Y) current, HighlightSnap.SnapResult result)
   {
      // Logs the normalized anchor and current points, the snapped word ranges and each resulting
      // row box.
      var report = new System.Text.StringBuilder(
         $"snap {page.Path} p{page.PageNumber} turn {turn} anchor ({anchor.X:F4},{anchor.Y:F4}) " +
         $"current ({current.X:F4},{current.Y:F4}) range {string.Join(' ', result.Ranges.Select(r => $"{r.First}..{r.Last}"))} rows {result.Rows.Count}");

      foreach (TextRecognition.NormalizedBox row in result.Rows)
         report.Append($"\n  row y={row.Y:F4} b={row.Bottom:F4} x={row.X:F4} r={row.Right:F4}");

      Log.Info(report.ToString(), LogAspect.HighlightSnap);
   }

   // Surface → container-local → the parent's normalized space: inverting the parent's turn.
   private static (float X, float Y) ToPageSpace(Point local, Extent bounds, int turnDegrees)
   {
      // A zero-size box carries the point through Rotate. With bounds (100,50,200,100), local
      // (150,100) normalizes to (0.25,0.5) before the turn is undone.
      var normalized = new TextRecognition.NormalizedBox(
         (local.X - bounds.X) / bounds.Width, (local.Y - bounds.Y) / bounds.Height, 0f, 0f);

      TextRecognition.NormalizedBox page = normalized.Rotate(-turnDegrees);
      return (page.X, page.Y);
   }

   private void FlushPendingStampCommit(CompositionState state, ICompositionHost host)
   {
      // Clearing the pending deadline before committing means the recorded commit runs only once.
      if (_pendingStampCommit is not { } due)
         return;

      _pendingStampCommit = null;
      CommitPlacement(state, host);
   }

   /// <summary>
   /// A click begins placement on the hovered media with a default-size stamp centred on the click.
   /// A drag keeps that size until the pointer leaves its bounds, then scales about the anchor. A
   /// release commits at once if scaling happened, otherwise it schedules a delayed commit.
   /// </summary>
   private void HandleStampPlacement(PointerAction action, CompositionState state,
      ICompositionHost host, IPlacementFactory factory, Geometry.Path svg, float defaultSize)
   {
      if (action.IsLeftClick)
      {
         if (state.Interaction.HoveredMedia is Visual target)
         {
            _placer.Begin(target.Id, state, factory, materialized: true);

            if (_placer.IsActive)
            {
               _placementRubberband = new RubberbandGesture(action.Position);
               _stampScaleUnlocked = false;
               _placer.SetShape(StampClickShape(action.Position, svg, defaultSize, state));
            }
         }
      }
      else if (action.IsLeftDrag && _placer.IsActive)
      {
         RubberbandGesture? rubberband = _placementRubberband;
         if (rubberband != null)
         {
            rubberband.Current = action.Position;
            Geometry defaultShape = StampClickShape(rubberband.Anchor, svg, defaultSize, state);

            // Once unlocked, scaling stays unlocked until release, even if the pointer moves back
            // inside the default bounds.
            if (!_stampScaleUnlocked && !defaultShape.Bounds.Contains(rubberband.Current))
               _stampScaleUnlocked = true;

            if (_stampScaleUnlocked)
               defaultShape = StampScaledShape(rubberband.Anchor, rubberband.Current, defaultShape.Bounds,
                  action.HasAngleContraintModifier);

            _placer.SetShape(defaultShape);
         }
      }
      else if (action.ChangedButton == PointerButton.Left && !action.IsLeftButtonDown && _placer.IsActive)
      {
         if (_stampScaleUnlocked)
            CommitPlacement(state, host);
         else
            _pendingStampCommit = Environment.TickCount64 + StampCommitDelayMs;

         _placementRubberband = null;
         _stampScaleUnlocked = false;
      }
   }

   // Scaling about the anchor as the centre; unless free-form, the default aspect ratio is kept by
   // matching the larger pointer ratio.
   private static Geometry StampScaledShape(Point center, Point pointer, Extent defaultBounds, bool freeForm)
   {
      // With default bounds 40x20 and a pointer offset of (30,5), the scale is max(1.5, 0.5) =
      // 1.5, giving a centred 60x30 box. Holding the angle-constraint modifier instead makes it
      // free-form at 60x10.
      float halfX = Math.Abs(pointer.X - center.X);
      float halfY = Math.Abs(pointer.Y - center.Y);
      float defaultHalfX = defaultBounds.Width / 2f;
      float defaultHalfY = defaultBounds.Height / 2f;
      // Degenerate default bounds would make the ratios divide by zero, so the default box is
      // returned unchanged.
      if (defaultHalfX <= 0f || defaultHalfY <= 0f)
         return new Geometry.Rectangle(defaultBounds);

      float width, height;
      if (freeForm)
      {
         width = halfX * 2f;
         height = halfY * 2f;
      }
      else
      {
         float scale = MathF.Max(halfX / defaultHalfX, halfY / defaultHalfY);
         width = defaultBounds.Width * scale;
         height = defaultBounds.Height * scale;
      }

      return new Geometry.Rectangle(new Extent(center.X - width / 2f, center.Y - height / 2f, width, height));
   }

   /// <summary>
   /// A click on mapped hovered media opens a new text edit session with a fresh id and formatting
   /// from the tool settings. Its anchor is in the parent's local coordinates, and nothing is
   /// committed here.
   /// </summary>
   private void HandleTextPlacement(PointerAction action, CompositionState state)
   {
      if (!action.IsLeftClick || state.Interaction.HoveredMedia is not Visual target)
         return;

      LayoutResult layout = state.Frame.GetLayout(target.Id, out bool mapped);
      if (!mapped)
         return;

      var settings = ToolSettings.TextSettings;

      _textEdit = new TextEditSession
      {
         VisualId = Id<Visual>.NextId(),
         ParentId = target.Id,
         IsNew = true,
         Format = settings.ToObsidian(),
         Color = settings.FillColor.ToObsidian(),
         Blend = settings.BlendMode.ToObsidian(),
         Anchor = action.Position.Transform(layout.SurfaceTransform.Invert()),
         Portal = _actionPortal,
         Origin = action.Source
      };

      PublishTextEdit();
   }

   /// <summary>
   /// Hit-test filter that skips _backoutIgnoredVisual and, when acting inside a portal, any visual
   /// filled with a portal brush.
   /// </summary>
   private bool BackoutProbe(Visual visual) =>
      visual.Id != _backoutIgnoredVisual && (_actionPortal is null || visual.Style.Fill is not Brush.Portal);

   /// <summary>
   /// Succeeds only for a hit text annotation whose geometry is a TextBoundary and whose parent is
   /// found. Scale is stored bounds over freshly measured size, e.g. 200 wide over a 100
   /// measurement gives 2. It falls back to 1 on a zero measurement.
   /// </summary>
   private bool TryBeginTextEdit(PointerAction action, CompositionState state)
   {
      Visual? hit = FrameHitTester.HitTest(state.Frame, action.Position, HitPadding, BackoutProbe);
      if (hit is null || !hit.IsTextAnnotation())
         return false;

      Visual? visual = state.Composition.Root.FindVisual(hit.Id);
      if (visual?.Geometry is not Geometry.TextBoundary boundary)
         return false;

      Visual? parent = state.Composition.Root.FindFirstVisual(p => p.Children.Any(c => c.Id == visual.Id));
      if (parent is null)
         return false;

      Size measured = _textMeasurer.MeasureText(boundary.Text, boundary.Format).Size;
      Vector scale = new Vector(
         measured.Width > 0f ? boundary.Bounds.Width / measured.Width : 1f,
         measured.Height > 0f ? boundary.Bounds.Height / measured.Height : 1f);

      _textEdit = new TextEditSession
      {
         VisualId = visual.Id,
         ParentId = parent.Id,
         IsNew = false,
         Format = boundary.Format,
         Color = (visual.Style.Fill as Brush.SolidColor)?.Color ?? new Color("#000000"),
         Blend = visual.Style.BlendMode,
         Anchor = new Point(boundary.Bounds.X, boundary.Bounds.Y),
         Text = boundary.Text,
         Portal = _actionPortal,
         Origin = action.Source,
         Scale = scale
      };

      // Selection is cleared before the edit session is published.
      UpdateSnapshot(_snapshot with { Selected = ImmutableArray<Visual>.Empty });
      PublishTextEdit();

      return true;
   }

   /// <summary>
   /// A click begins a line on the hovered media and a drag sets the segment, snapped to 45° steps
   /// under the modifier. The release commits immediately, unlike stamps.
   /// </summary>
   private void HandleLinePlacement(PointerAction action, CompositionState state,
      ICompositionHost host, IPlacementFactory factory)
   {
      if (action.IsLeftClick)
      {
         if (state.Interaction.HoveredMedia is Visual target)
         {
            _placer.Begin(target.Id, state, factory, materialized: true);
            if (_placer.IsActive)
               _placementRubberband = new RubberbandGesture(action.Position);
         }
      }
      else if (action.IsLeftDrag && _placer.IsActive)
      {
         if (_placementRubberband != null)
         {
            _placementRubberband.Current = action.HasAngleContraintModifier
               ? SnapToAngle(_placementRubberband.Anchor, action.Position)
               : action.Position;

            _placer.SetShape(new Geometry.Line(_placementRubberband.Anchor, _placementRubberband.Current));
         }
      }
      else if (action.ChangedButton == PointerButton.Left && !action.IsLeftButtonDown && _placer.IsActive)
      {
         CommitPlacement(state, host);
         _placementRubberband = null;
      }
   }

   // Snaps the segment drawn from the anchor to the current point onto the nearest 45 degree ray.
   private static Point SnapToAngle(Point anchor, Point current)
   {
      // With anchor (0,0) and current (10,4), the angle 0.3805 rad divided by π/4 gives 0.4845,
      // which rounds to 0. The result is (10.77,0), keeping the length √116.
      float dx = current.X - anchor.X;
      float dy = current.Y - anchor.Y;
      float length = MathF.Sqrt(dx * dx + dy * dy);

      // A zero-length segment has no direction to snap, so the point is returned unchanged.
      if (length <= 0f)
         return current;

      float angle = MathF.Round(MathF.Atan2(dy, dx) / (MathF.PI / 4f)) * (MathF.PI / 4f);

      return new Point(anchor.X + length * MathF.Cos(angle), anchor.Y + length * MathF.Sin(angle));
   }

   /// <summary>
   /// The same 45° snap applied to a new segment, but only when a previous vertex exists.
   /// </summary>
   private static Point ConstrainSegment(Point? lastVertex, Point current, PointerAction action) =>
      action.HasAngleContraintModifier && lastVertex is not null
         ? SnapToAngle(lastVertex.Value, current)
         : current;

   internal static bool IsPointerEffectTool(PresentationTool tool) =>
      tool is PresentationTool.Spotlight or PresentationTool.Magnifier or PresentationTool.LaserPointer;

   private void AdjustMagnifier(PointerAction action)
   {
      MagnifierSettings settings = ToolSettings.MagnifierSettings;
      // One wheel notch is 120 delta units, so a delta of 240 adds two MagnifierZoomStep steps
      // before clamping to [MagnifierZoomMin, 8].
      float steps = action.ScrollDelta.Y / 120f;
      settings.Zoom = (settings.Zoom + (steps * MagnifierZoomStep)).Constrain(MagnifierZoomMin, 8f);
   }

   private void AdjustSpotlight(PointerAction action)
   {
      SpotlightSettings settings = ToolSettings.SpotlightSettings;
      // Same notch scaling, with the shadow opacity clamped to [0, 1].
      float steps = action.ScrollDelta.Y / 120f;
      settings.ShadowOpacity = (settings.ShadowOpacity + (steps * SpotlightOpacityStep)).Constrain(0f, 1f);
   }

   // A left-drag resizes the effect: the lens radius changes by the signed distance flown from the
   // grab point, the spotlight by twice the offset on each axis. When the button goes up the effect
   // holds at the grab point and the pointer is warped back there.
   private void UpdateEffectResize(PointerAction action)
   {
      // The resize tuple holds the tool, the grab point and the starting size, with the magnifier
      // storing its radius twice. Switching tools mid-drag drops the resize. A spotlight 200 wide
      // dragged 30 right becomes 260, growing on both sides because it is centred.
      PresentationTool tool = ToolSettings.Tool;
      // Cleared on every call, so the post-release hold lasts only until the next pointer action.
      _effectHold = null;

      if (action.ChangedButton == PointerButton.Left && action.IsLeftButtonDown)
         _effectResize = tool == PresentationTool.Magnifier
            ? ((PresentationTool, Point, float, float)?)(tool, action.Position,
               ToolSettings.MagnifierSettings.LensRadius, ToolSettings.MagnifierSettings.LensRadius)
            : ((PresentationTool, Point, float, float)?)(tool, action.Position,
               ToolSettings.SpotlightSettings.Width, ToolSettings.SpotlightSettings.Height);
      else if (_effectResize is (PresentationTool active, Point start, float width, float height))
      {
         if (active != tool)
            _effectResize = null;
         else if (action.IsLeftButtonDown)
         {
            float dx = action.Position.X - start.X;
            float dy = action.Position.Y - start.Y;

            if (tool == PresentationTool.Magnifier)
               ToolSettings.MagnifierSettings.LensRadius = width + LensRadiusDelta(dx, dy);
            else
            {
               SpotlightSettings spotlight = ToolSettings.SpotlightSettings;
               spotlight.Width = width + (dx * 2f);
               spotlight.Height = height + (dy * 2f);
            }
         }
         else
         {
            _effectResize = null;

            // Hold the effect at the grab point and move the pointer back there.
            _effectHold = start;
            // The incremented serial gives each warp request a distinct identity.
            _pendingPointerWarp = new PointerWarp(start, ++_pointerWarpSerial);
         }
      }
   }

   // The straight-line distance from the grab point, negative once dx + dy turns negative.
   internal static float LensRadiusDelta(float dx, float dy)
   {
      // For dx=3 and dy=-4 the distance is 5, but dx + dy = -1, so the lens shrinks by 5.
      float radius = MathF.Sqrt((dx * dx) + (dy * dy));
      return (dx + dy) >= 0f ? radius : -radius;
   }

   // The effect follows the pointer, except that it stays at the grab point while a resize drag
   // is in progress and right after its release.
   private Point EffectCenter(Point position) =>
      _effectResize is (_, Point held, _, _) ? held : _effectHold ?? position;

   /// <summary>
   /// A rectangle of the configured size centred on the effect centre, with the pointer hidden.
   /// </summary>
   private PointerEffect SpotlightEffect(Point position)
   {
      SpotlightSettings spotlight = ToolSettings.SpotlightSettings;
      Point center = EffectCenter(position);

      return new PointerEffect.Spotlight(
         new Extent(center.X - (spotlight.Width / 2f), center.Y - (spotlight.Height / 2f),
            spotlight.Width, spotlight.Height),
         spotlight.Shape,
         spotlight.ShadowOpacity,
         IsPointerVisible: false);
   }

   private PointerEffect MagnifierEffect(Point position)
   {
      MagnifierSettings magnifier = ToolSettings.MagnifierSettings;
      Point center = EffectCenter(position);

      // Without the glass-appearance feature, refraction, flat centre and fringing are zeroed and
      // the fringe factors set to 1.
      return Globals.HasFeature_PointerEffects_Magnifier_GlassAppearance
         ? new PointerEffect.Magnifier(center, magnifier.LensRadius, magnifier.Zoom,
            magnifier.Refraction, magnifier.FlatCenter, magnifier.ColorFringing, magnifier.FoldsAtRim,
            magnifier.FringeSaturation, magnifier.FringeBrightness)
         : new PointerEffect.Magnifier(center, magnifier.LensRadius, magnifier.Zoom, 0f, 0f, 0f, false, 1f, 1f);
   }

   /// <summary>
   /// A 1:1 aspect under the modifier; null leaves the shape unconstrained.
   /// </summary>
   private static float? SquareAspect(PointerAction action) =>
      action.HasAngleContraintModifier ? 1f : null;

   private static StrokeJointStyle JointStyleOf(LineAnnotationSettings settings) =>
      settings.UseRoundedCorners ? StrokeJointStyle.Round : StrokeJointStyle.Miter;

   /// <summary>
   /// The default size goes to the shorter side: an SVG of 200x100 has aspect 2, so size 50 gives
   /// 100x50. This is then scaled by the square root of the absolute determinant of the hovered
   /// layout's transform. A uniform ×2 transform has determinant 4, so the stamp grows to 200x100,
   /// and it stays unscaled when nothing mapped is hovered.
   /// </summary>
   private static Geometry StampClickShape(Point center, Geometry.Path svg, float defaultSize, CompositionState state)
   {
      if (defaultSize <= 0f)
         return Geometry.Empty.Instance;

      float aspect = svg.Bounds.Width > 0f && svg.Bounds.Height > 0f ? svg.Bounds.Width / svg.Bounds.Height : 1f;
      float width = aspect >= 1f ? defaultSize * aspect : defaultSize;
      float height = aspect >= 1f ? defaultSize : defaultSize / aspect;

      float ppi = 1f;
      if (state.Interaction.HoveredMedia is Visual target)
      {
         LayoutResult layout = state.Frame.GetLayout(target.Id, out bool mapped);
         if (mapped)
         {
            Matrix gainTransform = layout.SurfaceTransform;
            ppi = MathF.Sqrt(MathF.Abs(gainTransform.M11 * gainTransform.M22 - gainTransform.M12 * gainTransform.M21));
         }
      }

      width *= ppi;
      height *= ppi;

      return new Geometry.Rectangle(new Extent(center.X - width / 2f, center.Y - height / 2f, width, height));
   }

   // The constrained extent and the height it was constrained to, recorded the moment the modifier
   // became held so it stays locked for the rest of that hold however the drag continues. Letting
   // go clears the recording, which is what ends the constraint.
   private (float? Width, float? Height) HighlightPlacementConstraint(PointerAction action)
   {
      if (!action.HasAngleContraintModifier)
      {
         _placementLockedHeight = null;
         return (null, null);
      }

      // The first call under the modifier records the rubberband height, e.g. 30, returning
      // (null,30). A missing or zero height records 0, which ??= keeps, so square aspect applies
      // for the rest of that hold.
      float height = _placementLockedHeight ??= _placementRubberband?.Bounds.Height ?? 0f;
      return height > 0f ? (null, height) : (SquareAspect(action), null);
   }

   // The dragged height is fixed to the one recorded when the constraint engaged, carried to
   // whichever edge the cursor has reached, and the width stays free.
   private static Extent LockHeight(Point anchor, Point current, float height)
   {
      // Anchor (10,10), current (50,5) and height 30 give a negative direction, so the pole is
      // (50,-20) and the bounds span 40x30 upward from the anchor.
      float direction = current.Y - anchor.Y;
      var pole = new Point(current.X, anchor.Y + (direction < 0f ? -height : height));
      return Extent.GetBounds([anchor, pole]);
   }
}
