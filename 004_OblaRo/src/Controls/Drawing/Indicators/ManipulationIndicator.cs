/*
 * Draws a selection indicator around one canvas drawing, with an extent box and edge, corner and
 * vertex handles, and turns drags on those handles into resize or vertex-edit interactions. A left
 * click on a handle records its index in one of three nullable drag fields and starts an
 * interaction that captures the mouse and raises BeginEdit. Later mouse moves route through
 * OnDragHandleMouseMove to UpdateEdge, UpdateCorner or UpdateVertex. Mouse up commits the
 * interaction, while Escape or a canceled token discards it; either way EndEdit is raised with the
 * resulting change. GetIndicatorParts rebuilds the handle lists on render, and DragHandle looks up
 * the dragged handle in those lists by the stored index.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using OblaRo;
using OblaRo.Collections;
using OblaRo.Devices;
using OblaRo.Drawing;
using OblaRo.Drawing.Annotations;
using OblaRo.Drawing.Shapes;
using OblaRo.Extensions;
using OblaRo.Logging;
using OblaRo.Spatial;
using OblaRo.ViewModels;
using Brush = System.Windows.Media.Brush;
using MouseButtonEventArgs = System.Windows.Input.MouseButtonEventArgs;
using Point = OblaRo.Spatial.Point;
using Vector = OblaRo.Spatial.Vector;

namespace OblaRo.Controls.Drawing.Indicators
{
	public class ManipulationIndicator : Indicator
	{
		public const int PointLimit = 1000;
		/// <summary>
		/// Edge handle values are the side length, stroke thickness and corner radius of the small
		/// square that CreateEdgeHandle centers on each edge midpoint.
		/// </summary>
		public const float EdgeHandleSize = 6;
		public const float EdgeHandleStrokeThickness = 1;
		public const float EdgeHandleCornerRadius = 1;
		/// <summary>
		/// VertexHandleSize is shared by corner and vertex handles, because both are cloned from
		/// CreateVertexHandle; IsHandleValid also checks existing handles against it.
		/// </summary>
		public const float VertexHandleSize = 10;
		public const float VertexHandleStrokeThickness = 2;
		public const float VertexHandleCornerRadius = 3;

		/// <summary>
		/// Raised only after the mouse is captured and Interaction has been set.
		/// </summary>
		public event EventHandler BeginEdit;
		/// <summary>
		/// Carries CanvasChange.None when the interaction was canceled rather than committed.
		/// </summary>
		public event EventHandler<InteractionChangeEventArgs> EndEdit;

		private bool _isExtentVisible = false;
		private bool _isVertexEditingEnabled;
		/// <summary>
		/// Stored when an interaction begins, polled on every mouse move and reset to default when
		/// the interaction ends.
		/// </summary>
		private System.Threading.CancellationToken _mouseInteractionToken;

		/// <summary>
		/// ZIndex 3 and the initial visibility of the extent box and vertex handles come from the
		/// target's CanResize and CanEditVertices flags; handle pens and fill start out null.
		/// </summary>
		public ManipulationIndicator(ItemVisual<CanvasDrawing> target, ICanvasViewModel canvasViewModel) : base(target, canvasViewModel)
		{
			ZIndex = 3;
			IsExtentVisible = Target.Item.CanUserResize;
			IsVertexEditingEnabled = Target.Item.CanUserEditVertices;
			EdgeHandleStroke = null;
			VertexHandleStroke = null;
			HandleFill = null;
		}

		/// <summary>
		/// Refuses to start while any handle is being dragged. The index is recorded only after the
		/// interaction has started, so a failed start leaves no drag state behind.
		/// </summary>
		public bool BeginVertexDrag(int vertexIndex, System.Threading.CancellationToken token = default)
		{
			if (IsDraggingHandle)
			{
				return false;
			}

			if (!BeginMouseInteraction<VertexInteraction>(token))
			{
				return false;
			}

			DragVertexIndex = vertexIndex;
			return true;
		}

		/// <summary>
		/// Corner and edge drags both go through BeginBoundsInteraction, so a subclass can swap the
		/// resize interaction for both at once.
		/// </summary>
		public bool BeginCornerDrag(int cornerIndex, System.Threading.CancellationToken token = default)
		{
			if (IsDraggingHandle)
			{
				return false;
			}

			if (!BeginBoundsInteraction(token))
			{
				return false;
			}

			DragCornerIndex = cornerIndex;
			return true;
		}

		public bool BeginEdgeDrag(int edgeIndex, System.Threading.CancellationToken token = default)
		{
			if (IsDraggingHandle)
			{
				return false;
			}

			if (!BeginBoundsInteraction(token))
			{
				return false;
			}

			DragEdgeIndex = edgeIndex;
			return true;
		}

		protected virtual bool BeginBoundsInteraction(System.Threading.CancellationToken token = default)
		{
			return BeginMouseInteraction<ResizeInteraction>(token);
		}

		/// <summary>
		/// Off the UI thread the call is re-run through a blocking Dispatcher.Invoke. The token is
		/// checked before capturing, so a canceled token never takes the mouse. Modifiers are
		/// snapshotted here, and Interaction is assigned before BeginEdit fires so that handlers
		/// can already see it.
		/// </summary>
		protected bool BeginMouseInteraction<TInteraction>(System.Threading.CancellationToken token = default)
			where TInteraction : DrawingInteraction, new()
		{
			if (!Dispatcher.CheckAccess())
			{
				return Dispatcher.Invoke(() => BeginMouseInteraction<TInteraction>(token));
			}

			if (token.IsCancellationRequested)
			{
				// Interaction already canceled
				return false;
			}

			if (!CaptureMouse())
			{
				// Capture failed: nothing has been changed yet.
				return false;
			}

			_mouseInteractionToken = token;
			CanvasDrawing drawing = Target.Item;
			DragModifiers = Keyboard.Modifiers;
			Interaction = drawing.BeginInteraction<TInteraction>(CanvasContext);
			OnBeginEdit();
			return true;
		}

		/// <summary>
		/// Cancellation is read before the token is cleared, so a cancel that arrived during the
		/// drag still discards the edit. On the commit path End is called on Interaction directly,
		/// so an interaction must be active; callers here reach this method only while a drag or
		/// interaction exists.
		/// </summary>
		protected void EndMouseInteraction(bool cancelInteraction = false)
		{
			bool mouseInteractionWasCanceled = _mouseInteractionToken.IsCancellationRequested;
			_mouseInteractionToken = default;
			ReleaseMouseCapture();

			CanvasChange delta = CanvasChange.None;
			// On either cancel path delta stays None, so EndEdit reports no change.
			if (cancelInteraction || mouseInteractionWasCanceled)
			{
				Interaction?.Cancel();
			}
			else
			{
				delta = Interaction.End();
			}

			Interaction = null;
			OnEndEdit(delta);
		}

		/// <summary>
		/// Converts twice the hit tolerance from screen units into the target's own units through
		/// the inverse of its to-screen transform. For example, a tolerance of 4 gives 8 screen
		/// units, and with a to-screen scale of 2 that becomes 4 target units.
		/// </summary>
		protected Vector GetSnapThreshold()
		{
			const float snapScale = 2;
			float targetUnits = CanvasContext.Settings.HitTolerance * snapScale;
			IScaleTranslateMatrix x = Target.Item.Transforms.ToScreen(CanvasViewModel).Inverse;
			return new Vector(targetUnits).Transform(x);
		}

		/// <summary>
		/// When there is no transformed geometry, an empty list is returned and none of the Refresh
		/// methods run, so the handle lists keep their previous contents. Otherwise the parts are
		/// added in this order: extent box, target outline, edge handles, corner handles, vertex
		/// handles.
		/// </summary>
		protected override IReadOnlyList<IndicatorPart> GetIndicatorParts(out GeometryDrawing targetDrawing)
		{
			List<IndicatorPart> parts = new List<IndicatorPart>();

			targetDrawing = CreateTransformedGeometryDrawing(out Shape shape);
			if (targetDrawing is null)
			{
				return ReadOnlyArray<IndicatorPart>.Empty;
			}

			if (IsExtentVisible)
			{
				// The extent box is the bounds of the transformed target drawing and is never
				// hittable.
				RectangleGeometry geometry = new RectangleGeometry(targetDrawing.Bounds);
				GeometryDrawing extentDrawing = new GeometryDrawing(null, ExtentStroke, geometry);
				extentDrawing.Freeze();

				Extent = new IndicatorStroke(extentDrawing, HittablePart.None);
				parts.Add(Extent);
			}

			// The outline takes hits only when the user may select the item.
			HittablePart targetHitCondition = Item.CanUserSelect ? HittablePart.Any : HittablePart.None;
			parts.Add(new IndicatorStroke(targetDrawing, targetHitCondition));
			parts.AddRange(RefreshEdgeHandles(shape));
			parts.AddRange(RefreshCornerHandles(shape));
			parts.AddRange(RefreshVertexHandles(shape));

			return parts;
		}

		protected override void UpdateIndicatorStyle()
		{
			OblaRo.Drawing.Style style = CanvasContext?.Settings.SelectionIndicatorStyle;
			UpdateIndicatorStyle(style);

			// The extent stroke style is cloned before conversion, so the settings object is not
			// passed on directly. A null CanvasContext yields a null style.
			Stroke extentStyle = CanvasContext?.Settings.SelectionIndicatorExtentStyle?.Stroke?.Clone();
			Pen extentStroke = MediaProvider.GetPlatformStroke(extentStyle, Target.Item, CanvasContext);
			ExtentStroke = extentStroke;
		}

		/// <summary>
		/// Moves one side of the shape's axis-aligned bounds to the pointer while the opposite side
		/// stays fixed. Edge indices are 0 top, 1 right, 2 bottom and 3 left. Width or height is
		/// clamped to at least 0.001, so a side placed exactly on its opposite still keeps a
		/// non-zero size.
		/// </summary>
		protected virtual bool UpdateEdge(Point targetPoint, IndicatorEdgeHandle handle)
		{
			if (!(Interaction is BoundsInteraction bi))
			{
				return false;
			}

			CanvasDrawing drawing = Target.Item;
			if (DragEdgeIndex is not int thisIndex)
			{
				return false;
			}

			Shape shape = drawing.Shape;
			Rectangle shapeDrawingBounds = new(shape.Bounds);
			float epsilon = 0.001f;
			switch (thisIndex)
			{
				// If the pointer passes the opposite side, the bounds are recomputed by
				// PreviewSetPoint and the drag carries on as the opposite edge. For example, with
				// bounds from Y 10 to 50 and the pointer at 60, the index becomes 2, and flipY is
				// later set because the drag began at 0.
				case 0: // top edge is dragged
					if (targetPoint.Y > shapeDrawingBounds.Bottom)
					{
						shapeDrawingBounds = shapeDrawingBounds.PreviewSetPoint(ref thisIndex, new Point(shapeDrawingBounds.Points[thisIndex].X, targetPoint.Y), false);
						thisIndex = 2; // use bottom edge handle as being dragged
					}
					else
					{
						// With the bottom at 50 and the pointer at Y 20, height becomes 30 and Y
						// becomes 20.
						shapeDrawingBounds.Height = Math.Max(epsilon, shapeDrawingBounds.Bottom - targetPoint.Y);
						shapeDrawingBounds.Y = targetPoint.Y;
					}
					break;
				case 1: // right edge is dragged
					if (targetPoint.X < shapeDrawingBounds.X)
					{
						shapeDrawingBounds = shapeDrawingBounds.PreviewSetPoint(ref thisIndex, new Point(targetPoint.X, shapeDrawingBounds.Points[thisIndex].Y), false);
						thisIndex = 3; // use left edge handle as being dragged
					}
					else
					{
						// Only the width changes, so the left side stays put: left 10 and pointer
						// X 70 give width 60.
						shapeDrawingBounds.Width = Math.Max(epsilon, targetPoint.X - shapeDrawingBounds.X);
					}
					break;
				case 2: // bottom edge is dragged
					if (targetPoint.Y < shapeDrawingBounds.Y)
					{
						shapeDrawingBounds = shapeDrawingBounds.PreviewSetPoint(ref thisIndex, new Point(shapeDrawingBounds.Points[thisIndex].X, targetPoint.Y), false);
						thisIndex = 0; // use top edge handle as being dragged
					}
					else
					{
						shapeDrawingBounds.Height = Math.Max(epsilon, targetPoint.Y - shapeDrawingBounds.Y);
					}
					break;
				case 3: // left edge is dragged
					if (targetPoint.X > shapeDrawingBounds.Right)
					{
						shapeDrawingBounds = shapeDrawingBounds.PreviewSetPoint(ref thisIndex, new Point(targetPoint.X, shapeDrawingBounds.Points[thisIndex].Y), false);
						thisIndex = 1; // use right edge handle as being dragged
					}
					else
					{
						// Right 80 and pointer X 30 give width 50 with X 30.
						shapeDrawingBounds.Width = Math.Max(epsilon, shapeDrawingBounds.Right - targetPoint.X);
						shapeDrawingBounds.X = targetPoint.X;
					}
					break;
				// Only indices 0 to 3 are valid edges.
				default: throw new InvalidOperationException();
			}

			// An empty size abandons the move and leaves the shape untouched.
			if (shapeDrawingBounds.Size.IsEmpty)
			{
				return false;
			}

			// The flips compare the new index with the one from before this move. DragEdgeIndex is
			// updated only after SetBounds accepts the bounds, so a rejected move keeps both the
			// old index and the shape's orientation.
			bool flipX = (thisIndex == 1 && DragEdgeIndex is 3) || (thisIndex == 3 && DragEdgeIndex is 1);
			bool flipY = (thisIndex == 0 && DragEdgeIndex is 2) || (thisIndex == 2 && DragEdgeIndex is 0);
			if (!bi.SetBounds(shapeDrawingBounds.Bounds, IsAngleConstrained))
			{
				return false;
			}

			DragEdgeIndex = thisIndex;
			shape.Flip(flipX, flipY);
			return true;
		}

		/// <summary>
		/// Corner moves go through the rectangle's SetPoint, which can hand back a different corner
		/// index when the pointer crosses the opposite sides. That change of index decides which
		/// axes are flipped.
		/// </summary>
		protected virtual bool UpdateCorner(Point targetPoint, IndicatorCornerHandle handle)
		{
			if (!(Interaction is BoundsInteraction bi))
			{
				return false;
			}

			CanvasDrawing drawing = Target.Item;
			int thisIndex = DragCornerIndex ?? -1;
			if (thisIndex is -1 || drawing is null)
			{
				return false;
			}

			Shape shape = drawing.Shape;
			Rectangle shapeDrawingBounds = new(shape.Bounds);
			bool angleConstrained = IsAngleConstrained;
			// The preview works on a copy of the index, so a move rejected for empty size changes
			// neither the index nor the bounds.
			int tmp = thisIndex;
			if (shapeDrawingBounds.PreviewSetPoint(ref tmp, targetPoint, angleConstrained).Size.IsEmpty)
			{
				return false;
			}

			shapeDrawingBounds.SetPoint(ref thisIndex, targetPoint, angleConstrained);

			// Corners 0 and 3 lie on one horizontal side and 1 and 2 on the other; corners 0 and 1
			// share one vertical side and 2 and 3 the other. Dragging corner 0 across both
			// opposite sides so that it ends as corner 2 sets both flipX and flipY.
			bool flipX = (thisIndex is 0 or 3 && DragCornerIndex is 1 or 2) || (thisIndex is 1 or 2 && DragCornerIndex is 0 or 3);
			bool flipY = (thisIndex is 0 or 1 && DragCornerIndex is 2 or 3) || (thisIndex is 2 or 3 && DragCornerIndex is 0 or 1);

			if (!bi.SetBounds(shapeDrawingBounds.Bounds, angleConstrained))
			{
				return false;
			}

			DragCornerIndex = thisIndex;
			shape.Flip(flipX, flipY);
			return true;
		}

		/// <summary>
		/// Moves one shape point through the VertexInteraction while change notifications on the
		/// drawing are suspended for the duration of the edit.
		/// </summary>
		protected virtual bool UpdateVertex(Point targetPoint, IndicatorVertexHandle handle)
		{
			if (!(Interaction is VertexInteraction vi))
			{
				return false;
			}

			CanvasDrawing drawing = Target.Item;
			int thisIndex = DragVertexIndex ?? -1;
			if (thisIndex is -1 || drawing is null)
			{
				return false;
			}

			using (drawing.BeginNotifySuspensionScope(true))
			{
				bool before = drawing.Shape.IsEmpty;
				if (thisIndex is -1)
				{
					return false;
				}

				Guard.IsFalse(before != drawing.Shape.IsEmpty, "emptyChanged");
				// Holding Shift turns on snapping, with the threshold converted into target units
				// by GetSnapThreshold.
				if (IsShiftPressed)
				{
					vi.SetPoint(ref thisIndex, targetPoint, true, GetSnapThreshold());
				}
				else
				{
					vi.SetPoint(ref thisIndex, targetPoint, false);
				}
			}

			return true;
		}

		/// <summary>
		/// Cancellation is checked first, so a canceled token ends the drag even when no handle is
		/// resolved. The result tells whether the shape was updated.
		/// </summary>
		protected virtual bool OnDragHandleMouseMove(Point targetPoint, IndicatorHandle? handle)
		{
			if (_mouseInteractionToken.IsCancellationRequested)
			{
				EndMouseInteraction(cancelInteraction: true);
				DragEdgeIndex = DragCornerIndex = DragVertexIndex = null;
				return false;
			}

			if (!IsDraggingHandle || !IsMouseCaptured || handle is null)
			{
				return false;
			}

			if (handle is IndicatorCornerHandle cornerhandle)
			{
				return UpdateCorner(targetPoint, cornerhandle);
			}

			if (handle is IndicatorVertexHandle vertexHandle)
			{
				return UpdateVertex(targetPoint, vertexHandle);
			}

			if (handle is IndicatorEdgeHandle edgeHandle)
			{
				return UpdateEdge(targetPoint, edgeHandle);
			}

			return false;
		}

		/// <summary>
		/// Modifiers are refreshed on every key press, so DragModifiers follows keys pressed in the
		/// middle of a drag.
		/// </summary>
		protected override void OnKeyDown(KeyEventArgs e)
		{
			DragModifiers = e.KeyboardDevice.Modifiers;

			// Escape is marked handled only when there is an interaction to cancel; otherwise it
			// passes through unhandled.
			if (e.Key == Key.Escape)
			{
				if (Interaction != null)
				{
					EndMouseInteraction(cancelInteraction: true);
					DragEdgeIndex = DragCornerIndex = DragVertexIndex = null;
					e.Handled = true;
				}
			}

			base.OnKeyDown(e);
		}

		/// <summary>
		/// A single left click on a handle starts the matching drag and then applies the pointer
		/// position at once, through the same path a mouse move uses. DragHandle is read after
		/// Begin has set the index.
		/// </summary>
		protected override void OnMouseDown(MouseButtonEventArgs e)
		{
			if (e.IsSingleLeftClick() && TryGetMouseAtTarget(e, out WpfMouseAction mouse))
			{
				IndicatorPart content = GetContentAtMouse(e);
				if (content is IndicatorEdgeHandle edgeHandle)
				{
					e.Handled = BeginEdgeDrag(edgeHandle.HandleIndex);
					OnDragHandleMouseMove(mouse.Position, DragHandle);
				}
				else if (content is IndicatorCornerHandle cornerHandle)
				{
					e.Handled = BeginCornerDrag(cornerHandle.HandleIndex);
					OnDragHandleMouseMove(mouse.Position, DragHandle);
				}
				else if (content is IndicatorVertexHandle vertexHandle)
				{
					e.Handled = BeginVertexDrag(vertexHandle.HandleIndex);
					OnDragHandleMouseMove(mouse.Position, DragHandle);
				}
			}

			base.OnMouseDown(e);
		}

		protected override void OnMouseUp(MouseButtonEventArgs e)
		{
			// Releasing some other button while the left button is still held does not end a drag.
			if (e.LeftButton == MouseButtonState.Pressed)
			{
				return;
			}

			if (IsDraggingHandle)
			{
				// The indices are cleared before the interaction is committed, so EndEdit handlers
				// already see no drag in progress.
				DragEdgeIndex = DragCornerIndex = DragVertexIndex = null;
				EndMouseInteraction();
				e.Handled = true;
			}

			base.OnMouseUp(e);
		}

		/// <summary>
		/// Base handling always runs because of the finally block, including after the early
		/// returns.
		/// </summary>
		protected override void OnMouseMove(System.Windows.Input.MouseEventArgs e)
		{
			try
			{
				bool shiftPressed = IsShiftPressed;
				if (_mouseInteractionToken.IsCancellationRequested)
				{
					EndMouseInteraction(cancelInteraction: true);
					DragEdgeIndex = DragCornerIndex = DragVertexIndex = null;
					return;
				}

				// Moves are ignored when there is no parent, when the target is hidden, or when
				// the pointer cannot be mapped onto the target.
				if (Parent is null || !Target.Item.IsVisible || !TryGetMouseAtTarget(e, out WpfMouseAction mouse))
				{
					return;
				}

				if (IsDraggingHandle)
				{
					OnDragHandleMouseMove(mouse.Position, DragHandle);
					e.Handled = true;
				}
			}
			finally
			{
				base.OnMouseMove(e);
			}
		}

		protected virtual void OnBeginEdit()
		{
			BeginEdit?.Invoke(this, EventArgs.Empty);
		}

		protected virtual void OnEndEdit(CanvasChange delta)
		{
			EndEdit?.Invoke(this, new InteractionChangeEventArgs(delta, Target.Item));
		}

		protected override void OnPresentationSettingsChanged()
		{
			base.OnPresentationSettingsChanged();
			UpdateIndicatorStyle();
			InvalidateRender(true);
		}

		/// <summary>
		/// Edge handles need the extent box to be visible; beyond that they appear when the edge
		/// pen has no positive thickness (a null pen counts as zero) or when a fill is set.
		/// </summary>
		protected bool HasEdgeHandles
		{
			get
			{
				bool zeroLengthStroke = !((float?)EdgeHandleStroke?.Thickness).GetValueOrDefault().IsGreaterThanAndNotEquivalent(0f);
				bool noFill = HandleFill is null;
				return IsExtentVisible && (zeroLengthStroke || !noFill);
			}
		}

		/// <summary>
		/// Vertex handles also need vertex editing to be enabled and a non-rectangular target, so
		/// rectangles are reshaped only through their corners and edges.
		/// </summary>
		protected bool HasVertexHandles
		{
			get
			{
				bool zeroLengthStroke = !((float?)VertexHandleStroke?.Thickness).GetValueOrDefault().IsGreaterThanAndNotEquivalent(0f);
				bool noFill = HandleFill is null;
				return IsVertexEditingEnabled && !IsTargetRectangular && (zeroLengthStroke || !noFill);
			}
		}

		/// <summary>
		/// This test reads the vertex pen rather than the edge pen, because corner handles are
		/// drawn from CreateVertexHandle.
		/// </summary>
		protected bool HasCornerHandles
		{
			get
			{
				bool zeroLengthStroke = !((float?)VertexHandleStroke?.Thickness).GetValueOrDefault().IsGreaterThanAndNotEquivalent(0f);
				bool noFill = HandleFill is null;
				return IsExtentVisible && (zeroLengthStroke || !noFill);
			}
		}

		/// <summary>
		/// Rebuilt from scratch on every refresh: four handles at the edge midpoints of the shape
		/// bounds, each carrying the edge index that UpdateEdge expects.
		/// </summary>
		protected virtual OblaRo.Collections.IReadOnlyArray<IndicatorEdgeHandle> RefreshEdgeHandles(Shape shape)
		{
			EdgeHandles.Clear();
			if (!HasEdgeHandles)
			{
				return EdgeHandles.AsReadOnlyArray();
			}

			Extent extent = shape.Bounds;
			IndicatorEdgeHandle[] handles = Enumerable.Range(0, 4).Select(i => new IndicatorEdgeHandle(CreateEdgeHandle(i, extent), i)).ToArray();
			EdgeHandles.AddRange(handles);
			return EdgeHandles.AsReadOnlyArray();
		}

		/// <summary>
		/// One handle per corner point of the bounds rectangle, with the point's position as its
		/// index; each handle is a positioned clone of a single unit handle.
		/// </summary>
		protected virtual OblaRo.Collections.IReadOnlyArray<IndicatorCornerHandle> RefreshCornerHandles(Shape shape)
		{
			CornerHandles.Clear();
			if (!HasCornerHandles)
			{
				return CornerHandles.AsReadOnlyArray();
			}

			GeometryDrawing unitCornerHandle = CreateVertexHandle();
			Rectangle shapeDrawingBounds = new(shape.Bounds);
			CornerHandles.AddRange(shapeDrawingBounds.Points.Select((p, i) => new IndicatorCornerHandle(CloneHandle(unitCornerHandle, p), i)));
			return CornerHandles.AsReadOnlyArray();
		}

		/// <summary>
		/// Existing vertex handles are reused while they still match their point; only missing or
		/// moved ones are replaced. For example, if the shape shrinks from 6 points to 4, entries 4
		/// and 5 are removed and the remaining four are kept where valid.
		/// </summary>
		protected virtual OblaRo.Collections.IReadOnlyArray<IndicatorVertexHandle> RefreshVertexHandles(Shape shape)
		{
			if (!HasVertexHandles)
			{
				VertexHandles.Clear();
				return VertexHandles.WhereNotNull().ToReadOnly();
			}

			IReadOnlyArray<Point> points = shape.Points;
			int n = points.Count;
			GeometryDrawing unitVertexHandle = CreateVertexHandle();

			if (VertexHandles.Count > n)
			{
				VertexHandles.RemoveRange(n, VertexHandles.Count - n);
			}

			for (int i = 0; i < n; i++)
			{
				Point p = points[i];
				if (VertexHandles.Count <= i || !IsHandleValid(VertexHandles[i], p))
				{
					if (VertexHandles.Count <= i)
					{
						VertexHandles.Add(new IndicatorVertexHandle(CloneHandle(unitVertexHandle, p), i));
					}
					else
					{
						VertexHandles[i] = new IndicatorVertexHandle(CloneHandle(unitVertexHandle, p), i);
					}
				}
			}

			return VertexHandles.WhereNotNull().ToReadOnly();
		}

		/// <summary>
		/// Starts from a square centered on the origin and shifts it to the edge midpoint. With
		/// bounds from 0 to 100 wide and top 0, the top handle spans X 47 to 53 and Y -3 to 3.
		/// </summary>
		protected virtual GeometryDrawing CreateEdgeHandle(int edgeIndex, Extent bounds)
		{
			Rect markerRect = new Rect { X = -0.5 * EdgeHandleSize, Y = -0.5 * EdgeHandleSize, Width = EdgeHandleSize, Height = EdgeHandleSize };

			switch (edgeIndex)
			{
				case 0: // top center
					markerRect.X += bounds.Center.X;
					markerRect.Y += bounds.Top;
					break;
				case 1: // right center
					markerRect.X += bounds.Right;
					markerRect.Y += bounds.Center.Y;
					break;
				case 2: // bottom center
					markerRect.X += bounds.Center.X;
					markerRect.Y += bounds.Bottom;
					break;
				case 3: // left center
					markerRect.X += bounds.Left;
					markerRect.Y += +bounds.Center.Y;
					break;
				default:
					throw new ArgumentOutOfRangeException(nameof(edgeIndex));
			}

			RectangleGeometry geometry = new RectangleGeometry(markerRect, EdgeHandleCornerRadius, EdgeHandleCornerRadius);
			GeometryDrawing drawing = new GeometryDrawing(HandleFill, EdgeHandleStroke, geometry);
			drawing.Freeze();
			return drawing;
		}

		/// <summary>
		/// Returns a frozen unit handle centered on the origin; CloneHandle places copies of it.
		/// </summary>
		protected virtual GeometryDrawing CreateVertexHandle(int x = 0, int y = 0)
		{
			RectangleGeometry geometry = new RectangleGeometry(new Rect(-0.5 * VertexHandleSize, -0.5 * VertexHandleSize, VertexHandleSize, VertexHandleSize), VertexHandleCornerRadius, VertexHandleCornerRadius);
			GeometryDrawing drawing = new GeometryDrawing(HandleFill, VertexHandleStroke, geometry);
			drawing.Freeze();
			return drawing;
		}

		/// <summary>
		/// A handle counts as valid when its center is within 0.1 of the point and its width and
		/// height are within 0.1 of VertexHandleSize; a null entry is never valid.
		/// </summary>
		private bool IsHandleValid(IndicatorVertexHandle handle, Point p)
		{
			if (handle is null)
			{
				return false;
			}

			Extent extent = WpfExtensions.ToExtent(handle.Drawing.Geometry.Bounds);
			Tolerance roundingError = Tolerance.Offset(0.1f);
			return extent.Center.X.IsEquivalent(p.X, roundingError)
				&& extent.Center.Y.IsEquivalent(p.Y, roundingError)
				&& extent.Width.IsEquivalent(VertexHandleSize, roundingError)
				&& extent.Height.IsEquivalent(VertexHandleSize, roundingError);
		}

		/// <summary>
		/// Math.Round rounds halves to the even integer, so 10.5 becomes 10 and 11.5 becomes 12.
		/// </summary>
		private GeometryDrawing CloneHandle(GeometryDrawing handle, Point point)
		{
			return CloneHandle(handle, (int)Math.Round(point.X), (int)Math.Round(point.Y));
		}

		/// <summary>
		/// The source drawing is frozen, so it is cloned first. The copy's rectangle is re-centered
		/// on x and y with its size unchanged, then frozen again.
		/// </summary>
		private GeometryDrawing CloneHandle(GeometryDrawing handle, int x, int y)
		{
			GeometryDrawing drawing = handle.Clone();
			RectangleGeometry geometry = (RectangleGeometry)drawing.Geometry;
			double handleWidth = geometry.Rect.Width;
			double handleHeight = geometry.Rect.Height;
			geometry.Rect = new Rect(x - handleWidth / 2, y - handleHeight / 2, handleWidth, handleHeight);
			drawing.Freeze();
			return drawing;
		}

		protected IndicatorStroke Extent { get; set; }

		protected Interaction Interaction { get; private set; }

		protected List<IndicatorVertexHandle> VertexHandles { get; } = new List<IndicatorVertexHandle>();

		protected List<IndicatorCornerHandle> CornerHandles { get; } = new List<IndicatorCornerHandle>();

		protected List<IndicatorEdgeHandle> EdgeHandles { get; } = new List<IndicatorEdgeHandle>();

		/// <summary>
		/// Priority is vertex, then corner, then edge. An index at or beyond the list's count
		/// yields null, for example when that list was cleared on the last refresh, and in that
		/// case OnDragHandleMouseMove does nothing.
		/// </summary>
		protected IndicatorHandle DragHandle => DragVertexIndex is not null && DragVertexIndex.Value is { } vertexIndex && vertexIndex < VertexHandles.Count
			? VertexHandles[vertexIndex]
			: DragCornerIndex is not null && DragCornerIndex.Value is { } cornerIndex && cornerIndex < CornerHandles.Count
			? CornerHandles[cornerIndex]
			: DragEdgeIndex is not null && DragEdgeIndex.Value is { } edgeIndex && edgeIndex < EdgeHandles.Count
			? EdgeHandles[edgeIndex]
			: (IndicatorHandle)null;

		protected float SimplifyThreshold => 1.0f;

		protected ModifierKeys DragModifiers { get; set; }

		protected int? DragVertexIndex { get; set; } = null;

		protected int? DragCornerIndex { get; set; } = null;

		protected int? DragEdgeIndex { get; set; } = null;

		protected bool IsDraggingHandle => IsDraggingEdgeHandle || IsDraggingCornerHandle || DragVertexIndex != null;

		protected bool IsDraggingEdgeHandle => DragEdgeIndex != null;

		protected bool IsDraggingCornerHandle => DragCornerIndex != null;

		protected Brush HandleFill { get; set; }

		protected System.Windows.Media.Pen VertexHandleStroke { get; set; }

		protected System.Windows.Media.Pen EdgeHandleStroke { get; set; }

		protected System.Windows.Media.Pen ExtentStroke { get; set; }

		/// <summary>
		/// Reads the live keyboard state, not the DragModifiers snapshot.
		/// </summary>
		protected bool IsShiftPressed => Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift);

		protected bool IsControlPressed => Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl);

		/// <summary>
		/// Normally follows Shift; for corner drags on an ExhibitSticker the result is inverted.
		/// </summary>
		protected virtual bool IsAngleConstrained
		{
			get
			{
				bool result = IsShiftPressed;
				if (Target.Item is ExhibitSticker && IsDraggingCornerHandle)
				{
					// corners of exhibit stickers are complicated
					// initially they are at angles from control point
					// but after scaling they are axis aligned
					return !result;
				}

				return result;
			}
		}

		/// <summary>
		/// False whenever the target, its item or its shape is null.
		/// </summary>
		public bool IsTargetRectangular => Target?.Item?.Shape?.IsRectangular ?? false;

		/// <summary>
		/// Setting the same value does nothing; a real change triggers a re-render, which rebuilds
		/// the handles.
		/// </summary>
		public bool IsVertexEditingEnabled
		{
			get => _isVertexEditingEnabled;
			set
			{
				if (_isVertexEditingEnabled == value)
				{
					return;
				}

				_isVertexEditingEnabled = value;
				InvalidateRender(false);
			}
		}

		public bool IsExtentVisible
		{
			get => _isExtentVisible;
			set
			{
				if (_isExtentVisible == value)
				{
					return;
				}

				_isExtentVisible = value;
				InvalidateRender(false);
			}
		}
	}
}
