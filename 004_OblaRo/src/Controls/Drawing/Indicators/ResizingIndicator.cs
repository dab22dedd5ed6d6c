/*
 * Resizes a drawing's bounds. The indicator starts at z-index 1 with opacity zero and draws its
 * handle pens from the target stroke's brush. For a callout edited with the Text tool it shows the
 * hovered part's own cursor. Bounds drags become a StretchInteraction when the item allows
 * stretching. Edge handles are 10-unit rounded strips centered on each side and stopped short of
 * the corners, and corner stretches keep the angle constrained unless Shift is held.
 */
using System;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using OblaRo.Drawing;
using OblaRo.Drawing.Annotations;
using OblaRo.Drawing.Shapes;
using OblaRo.Presentation;
using OblaRo.Spatial;
using OblaRo.ViewModels;

namespace OblaRo.Controls.Drawing.Indicators
{
    /// <summary>
    /// An indicator which represents boundaries which can be resized.
    /// </summary>
    public class ResizingIndicator : ManipulationIndicator
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ResizingIndicator"/> class.
        /// </summary>
        public ResizingIndicator(ItemVisual<CanvasDrawing> target, ICanvasViewModel canvasViewModel)
            : base(target, canvasViewModel)
        {
            ZIndex = 1;
            // Opacity starts at zero, so nothing from this indicator is visible unless it is
            // raised afterwards.
            Opacity = 0;
        }

        protected override void UpdateIndicatorStyle()
        {
            base.UpdateIndicatorStyle();

            // The handle pens are only replaced when a stroke exists. Freezing makes them
            // unmodifiable, so they can be shared without change tracking.
            if (Stroke != null)
            {
                VertexHandleStroke = new System.Windows.Media.Pen(Stroke.Brush, 2);
                VertexHandleStroke.Freeze();

                EdgeHandleStroke = new System.Windows.Media.Pen(Stroke.Brush, 2);
                EdgeHandleStroke.Freeze();
            }

            HandleFill = System.Windows.Media.Brushes.White;

            // Holding Alt when the style is refreshed hides the extent rectangle.
            IsExtentVisible = !Keyboard.Modifiers.HasFlag(ModifierKeys.Alt);
        }

        protected override void UpdateCursor(IndicatorPart mouseOver)
        {
            // Callouts automatically handle direction and dimension.
            var isCallout = Target?.Item is AnnotationDrawing
            {
                Owner: CalloutAnnotation
            };

            var isTextTool = CanvasContext?.Settings.ToolSettings.Tool == PresentationTool.Text;

            // The hovered part's cursor is forced only for a callout under the Text tool, and only
            // when that part has a cursor. Every other case falls through to the base cursor
            // logic.
            if (isCallout && isTextTool)
            {
                if (mouseOver?.Cursor != null)
                {
                    Cursor = mouseOver.Cursor;
                    ForceCursor = true;
                    return;
                }
            }

            base.UpdateCursor(mouseOver);
        }

        protected override bool BeginBoundsInteraction(System.Threading.CancellationToken token)
        {
            // Ctrl, or an item that can't stretch, falls back to the base bounds interaction.
            if (Item.CanUserStretch && !IsControlPressed)
            {
                return BeginMouseInteraction<StretchInteraction>(token);
            }

            return base.BeginBoundsInteraction(token);
        }

        protected override System.Windows.Media.GeometryDrawing CreateEdgeHandle(int edgeIndex, Extent bounds)
        {
            // The -5 origin centers a 10-unit strip on the edge line, and the -10 size stops it 5
            // short of each corner. For bounds (0,0,100,60), the top handle is (5,-5,90,10),
            // spanning x 5..95 and y -5..5. The right handle is (95,5,10,50). The Math.Max floor
            // keeps the size positive when the bounds are narrower than 10.
            var geometryRect = new Rect
            {
                X = -5,
                Y = -5,
                Width = Math.Max(Tolerance.DefaultOffset.Value, bounds.Width - 10),
                Height = Math.Max(Tolerance.DefaultOffset.Value, bounds.Height - 10)
            };

            switch (edgeIndex)
            {
                // Top
                case 0:
                    geometryRect.X += bounds.Left + 10;
                    geometryRect.Y += bounds.Top;
                    geometryRect.Height = 10;
                    break;

                // Right
                case 1:
                    geometryRect.X += bounds.Right;
                    geometryRect.Y += bounds.Top + 10;
                    geometryRect.Width = 10;
                    break;

                // Bottom
                case 2:
                    geometryRect.X += bounds.Left + 10;
                    geometryRect.Y += bounds.Bottom;
                    geometryRect.Height = 10;
                    break;

                // Left
                case 3:
                    geometryRect.X += bounds.Left;
                    geometryRect.Y += bounds.Top + 10;
                    geometryRect.Width = 10;
                    break;

                default:
                    // Only the indices 0 to 3 (top, right, bottom, left) are valid.
                    throw new ArgumentOutOfRangeException(nameof(edgeIndex));
            }

            // Corner radius 1 slightly rounds the strip.
            var geometry = new RectangleGeometry(geometryRect, 1, 1);

            var drawing = new GeometryDrawing(HandleFill, EdgeHandleStroke, geometry);

            drawing.Freeze();

            return drawing;
        }

        protected override bool IsAngleConstrained
        {
            get
            {
                // During a stretch, only a corner drag without Shift is angle-constrained. Any
                // other interaction uses the base rule.
                if (Interaction is StretchInteraction)
                {
                    return IsDraggingCornerHandle && !IsShiftPressed;
                }

                return base.IsAngleConstrained;
            }
        }
    }
}
