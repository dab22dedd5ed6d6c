using OblaRo.Spatial;
using System;
using System.Linq;
using System.Threading;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using OblaRo.Collections;
using OblaRo.Devices;
using OblaRo.Drawing;
using OblaRo.Drawing.Shapes;
using OblaRo.Extensions;
using OblaRo.Presentation;
using OblaRo.ViewModels;

namespace OblaRo.Controls.Drawing.Indicators
{
    /// <summary>
    /// User visual feedback when editing the vertices of a shape.
    /// </summary>
    public class PlacementIndicator : ManipulationIndicator
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="PlacementIndicator"/> class.
        /// </summary>
        public PlacementIndicator(ItemVisual<CanvasDrawing> target, ICanvasViewModel canvasViewModel)
            : base(target, canvasViewModel)
        {
        }

        /// <summary>
        /// Fails without side effects if a freehand drawing is already being placed or the vertex
        /// interaction cannot start. The flag is set only once both checks pass.
        /// </summary>
        public virtual bool BeginDrawing(CancellationToken token = default)
        {
            if (IsPlacingDrawing || !BeginMouseInteraction<VertexInteraction>(token))
            {
                return false;
            }

            IsPlacingDrawing = true;
            return true;
        }

        /// <summary>
        /// Same rule as BeginDrawing, but for click-by-click polygon placement.
        /// </summary>
        public virtual bool BeginPolygon(CancellationToken token = default)
        {
            if (IsPlacingPolygon || !BeginMouseInteraction<VertexInteraction>(token))
            {
                return false;
            }

            IsPlacingPolygon = true;
            return true;
        }

        /// <summary>
        /// Contiguous near-duplicate points are collapsed before the mouse interaction is released.
        /// </summary>
        public void EndDrawing()
        {
            DedupeTarget();
            EndMouseInteraction();
        }
        
        /// <summary>
        /// The trailing point is the follower that tracks the mouse, so removing it leaves only the
        /// clicked points. With a null or empty shape, neither the flag nor any point is touched
        /// here.
        /// </summary>
        public void EndPolygon()
        {
            var shape = Target.Item.Shape;

            // Only clear the last HOVER point if the shape is not empty, so we don't produce empty
            // shapes unintentionally (we can `Click` unintentionally, but not unintentionally
            // drag/hold).
            if (shape != null && !shape.IsEmpty)
            {
                IsPlacingPolygon = false;

                if (shape is FreeformShape Freeform)
                {
                    Freeform.RemoveLast();
                }
            }

            DedupeTarget();
            EndMouseInteraction();
        }

        protected override void UpdateIndicatorStyle()
        {
            base.UpdateIndicatorStyle();
            
            Stroke = null;
            // The extent pen is invisible. Rectangular targets show the extent, and all other
            // targets get per-vertex editing instead.
            ExtentStroke = new System.Windows.Media.Pen(System.Windows.Media.Brushes.Transparent, 2);
            IsExtentVisible = IsTargetRectangular;
            IsVertexEditingEnabled = !IsTargetRectangular;
        }

        /// <summary>
        /// A position outside the layout bounds is clamped onto them, so placed points never leave
        /// the editing area. Empty bounds mean no clamping.
        /// </summary>
        protected override bool TryGetMouseAtTarget(MouseEventArgs e, out WpfMouseAction action)
        {
            if (!base.TryGetMouseAtTarget(e, out action))
            {
                return false;
            }

            var editingBounds = Target.Item.Transforms.LayoutBounds;

            // If we're within the shape bounds, don't worry about it. Otherwise, we need to
            // constrain the point to the shape bounds.
            if (editingBounds.IsEmpty == false)
            {
                if (!action.Position.IsWithin(editingBounds))
                {
                    var constrained = action.Position.Constrain(editingBounds);
                    action = new WpfMouseAction(constrained, action);
                }
            }
            
            return true;
        }

        /// <summary>
        /// Handle slots are kept at the same index as the point they represent, and the last slot
        /// is the follower at the last point. Reserved slots hold null.
        /// </summary>
        protected override IReadOnlyArray<IndicatorVertexHandle> RefreshVertexHandles(Shape shape)
        {
            var points = shape.Points;

            if (points.Count == 0 || HasVertexHandles == false)
            {
                return base.RefreshVertexHandles(shape);
            }

            // Live edit should have collection indexes equal to point indexes.
            var lastIndex = points.Count - 1;

            // Append vertex handles as needed to support the number of editing vertices.
            if (VertexHandles.Count <= lastIndex)
            {
                // The last vertex is a follower, but only after the first point.
                var lastVertex = VertexHandles.Count - 1;

                if (lastVertex > 0)
                {
                    // The last vertex is a pointer of where the new point will be placed.
                    VertexHandles[lastVertex] = null;
                }

                // Example: 5 points (lastIndex 4) and 2 handles. Slot 1 is nulled, 2 null slots
                // bring the count to 4, and the follower added below lands at index 4, matching
                // point 4.
                var nulls = lastIndex - VertexHandles.Count;

                VertexHandles.AddRange(new IndicatorVertexHandle[nulls]);
            }

            // Update the position of the Handle which represents the point the user is editing
            // live. When the user clicks the canvas, this will be the point they position at which
            // will be committed.
            var editingPoint = points.LastOrDefault();
            // The follower handle is placed at integer coordinates.
            var editingVisual = CreateVertexHandle(editingPoint.X.ToInt32(), editingPoint.Y.ToInt32());

            // The last item of the list is a pointer of where the new point will be placed.
            if (VertexHandles.Count > lastIndex)
            {
                VertexHandles[lastIndex] = new IndicatorVertexHandle(editingVisual, points.Count - 1);
            }
            else
            {
                VertexHandles.Add(new IndicatorVertexHandle(editingVisual, points.Count - 1));
            }

            // Null slots are dropped only from the returned array, so VertexHandles keeps its
            // index alignment with the points.
            return ReadOnlyArray.ToReadOnly(VertexHandles.WhereNotNull());
        }

        /// <summary>
        /// Any end of edit leaves both placement modes, so neither flag outlives the edit.
        /// </summary>
        protected override void OnEndEdit(CanvasChange delta)
        {
            IsPlacingPolygon = false;
            IsPlacingDrawing = false;
            base.OnEndEdit(delta);
        }

        /// <summary>
        /// Returns false only when no polygon is being placed. If mouse capture is lost, placement
        /// ends instead of the point being updated.
        /// </summary>
        protected virtual bool OnPolygonMouseMove(Point targetPoint)
        {
            if (!IsPlacingPolygon)
            {
                return false;
            }

            if (!IsMouseCaptured)
            {
                EndPolygon();
                return true;
            }

            if (Target.Item.Shape is FreeformShape Freeform)
            {
                // At the beginning of editing, there are always two handles to monitor: the first
                // mouse movement should replace the first reserved index.
                if (Freeform.Count == 1)
                {
                    // With only one point, the move appends the follower rather than overwriting
                    // the first placed point.
                    Freeform.Add(targetPoint);
                }
                else if (IsShiftPressed)
                {
                    // Shift snaps the follower onto a line when it is within the snap threshold.
                    Freeform.UpdateLast(targetPoint, isAngleConstraintPreferred: true, snapPadding: GetSnapThreshold());
                }
                else
                {
                    Freeform.UpdateLast(targetPoint);
                }
            }

            return true;
        }

        /// <summary>
        /// In freehand mode every move appends a point, so the point count grows with mouse travel.
        /// Shift snaps each new point onto a line.
        /// </summary>
        protected virtual bool OnDrawMouseMove(Point targetPoint)
        {
            if (!IsPlacingDrawing)
            {
                return false;
            }

            if (!IsMouseCaptured)
            {
                EndPolygon();
                return true;
            }

            if (Target.Item.Shape is FreeformShape Freeform)
            {
                if (IsShiftPressed)
                {
                    Freeform.Add(targetPoint, isAngleConstraintPreferred: true, snapPadding: GetSnapThreshold());
                }
                else
                {
                    Freeform.Add(targetPoint);
                }
            }

            return true;
        }

        protected override void OnMouseDown(MouseButtonEventArgs e)
        {
            // `MouseLeftClick` is handled by OnMouseUp. That's important so that the scene
            // retains mouse capture, because it already captured it during `OnMouseDown`.

            if (IsPlacingPolygon)
            {
                // A double-click ends placement without adding the click position.
                if (e.ClickCount == 2)
                {
                    EndPolygon();
                }

                else
                {
                    var clickPoint = e.GetPosition(Container);

                    // The bounds are inclusive: a click exactly on 0 or on Width/Height still
                    // counts as inside.
                    if (clickPoint.X < 0 || clickPoint.Y < 0 ||
                        clickPoint.X > Container.Width || clickPoint.Y > Container.Height)
                    {
                        // The user clicked outside of the drawing region.
                        // We shouldn't add it as a point, and instead we break polygon editing mode.
                        EndPolygon();
                    }

                    else if (TryGetMouseAtTarget(e, out var action))
                    {
                        // Close the shape when the user clicks on the first or last point.
                        if (Target.Item.Shape is FreeformShape freeform && freeform.Points.ReadOnly.Count > 1)
                        {
                            // The tolerance is doubled and expanded in canvas space, then the box
                            // is mapped back to target space. This keeps the closing hit area the
                            // same size on the canvas whatever the target transform.
                            var hitTolerance = CanvasContext.Settings.HitTolerance * 2;
                            var clickCanvasPoint = action.Position.Transform(Target.Item.Transforms.ToCanvas);
                            var clickCanvasExtent = clickCanvasPoint.Expand(hitTolerance);
                            var clickTargetExtent = clickCanvasExtent.Transform(Target.Item.Transforms.ToCanvas.Inverse);

                            // Index Count - 2 is the last clicked point, because Count - 1 is the
                            // follower.
                            if (freeform.Points[0].IsWithin(clickTargetExtent) ||
                                freeform[freeform.Count - 2].IsWithin(clickTargetExtent))
                            {
                                EndPolygon();
                            }
                        }
                    }
                }

                // Set before base.OnMouseDown runs; the base call still happens.
                e.Handled = true;
            }

            else if (IsPlacingDrawing)
            {
                e.Handled = true;
            }

            base.OnMouseDown(e);
        }

        protected override void OnMouseUp(MouseButtonEventArgs e)
        {
            if (!TryGetMouseAtTarget(e, out var action))
            {
                return;
            }

            var targetPoint = action.Position;
            
            if (IsPlacingPolygon)
            {
                // Polygon points are committed on mouse-up, per the note in OnMouseDown.
                var shape = Target.Item?.Shape as FreeformShape;
                
                Guard.IsNotNull(shape, nameof(shape));
                
                // Convert to screen space so we can add a small padding. 1px should be good.
                var canvasMatrix = Target.Item!.Transforms.ToScreen(CanvasViewModel);
                        
                targetPoint = canvasMatrix.Transform(targetPoint);
                
                // The offset is applied in the intermediate space, so its size in target units
                // depends on the transform.
                targetPoint = targetPoint.Translate(1, 1);

                // Convert back to target space.
                targetPoint = canvasMatrix.Inverse.Transform(targetPoint);

                shape.Add(targetPoint);

                // Count includes the follower, so placement ends once the points plus the follower
                // reach PointLimit.
                if (shape.Count >= PointLimit)
                {
                    Log.Info($"Closing shape because size limit was reached ({PointLimit:N0} points).");
                    EndPolygon();
                }

                e.Handled = true;
            }

            else if (IsPlacingDrawing)
            {
                // Releasing the button ends a freehand stroke. EndDrawing does not clear the flag
                // itself.
                EndDrawing();
                IsPlacingDrawing = false;
                e.Handled = true;
            }

            base.OnMouseUp(e);
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            // The finally block makes base.OnMouseMove run even on the early returns.
            try
            {
                if (Parent == null || !Target.Item.IsVisible || !TryGetMouseAtTarget(e, out var action))
                {
                    return;
                }

                if (IsPlacingPolygon)
                {
                    OnPolygonMouseMove(action.Position);
                    e.Handled = true;
                }
                else if (IsPlacingDrawing)
                {
                    OnDrawMouseMove(action.Position);
                    e.Handled = true;
                }
            }

            finally
            {
                base.OnMouseMove(e);
            }
        }

        /// <summary>
        /// Returns true only when points were removed. The shape's closure is passed through so the
        /// dedupe can account for it.
        /// </summary>
        private bool DedupeTarget()
        {
            var shape = Target.Item?.Shape;
            
            Guard.IsNotNull(shape, nameof(shape));

            var before = shape.Count;

            if (shape.DedupeContiguous(shape.IsClosed, Tolerance.Offset(SimplifyThreshold)))
            {
                Log.Info($"Shape optimized from {before} to {shape.Count} points.");

                return true;
            }

            return false;
        }

        protected bool IsPlacingDrawing { get; set; }

        protected bool IsPlacingPolygon { get; set; }
    }
}
