/*
 * Marks a selected drawing and chooses between two edit modes: the bounding extent or per-vertex
 * editing. Handle pens take the stroke's brush. A shape with more points than the settings'
 * vertex-editing threshold is forced to the extent mode, and Alt swaps the two modes for
 * non-rectangular shapes. When the target's pen is mostly opaque, a translucent dark outline of
 * the same geometry is added in front of the base parts.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using System.Windows.Media;
using OblaRo.Drawing;
using OblaRo.Drawing.Shapes;
using OblaRo.ViewModels;
using Color = System.Windows.Media.Color;
using SolidColorBrush = System.Windows.Media.SolidColorBrush;

namespace OblaRo.Controls.Drawing.Indicators
{
    /// <summary>
    /// An indicator which represents a selected drawing.
    /// </summary>
    public class SelectionIndicator : ManipulationIndicator
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="SelectionIndicator"/> class.
        /// </summary>
        public SelectionIndicator(ItemVisual<CanvasDrawing> target, ICanvasViewModel canvasViewModel)
            : base(target, canvasViewModel)
        {
        }

        protected override void UpdateIndicatorStyle()
        {
            base.UpdateIndicatorStyle();

            if (Stroke is { } stroke)
            {
                VertexHandleStroke = new System.Windows.Media.Pen(stroke.Brush, 2);
                EdgeHandleStroke = new System.Windows.Media.Pen(stroke.Brush, 2);
            }

            HandleFill = System.Windows.Media.Brushes.White;
            
            var threshold = CanvasViewModel.CanvasContext.Settings.VertexEditingThreshold;
            // For example, with a threshold of 500, a 501-point shape sets overLimit. That forces
            // the extent on and vertex editing off, while 500 points leaves the base values
            // untouched.
            var overLimit = Target.Item.Shape.Points.Count > threshold;

            // 1. Expand to the full shape (if necessary).
            IsExtentVisible |= overLimit;
            
            // 2. Collapse to the full extent (if necessary).
            IsVertexEditingEnabled &= !overLimit;
            
            // 3. Override any ~size readjustment shortcut. Useful for overriding the size limit
            // restriction.
            if (IsTargetRectangular == false && Keyboard.Modifiers.HasFlag(ModifierKeys.Alt))
            {
                // Both flags flip, so an over-limit shape (extent on, editing off) becomes
                // vertex-editable with the extent hidden, and the other way round.
                IsExtentVisible = !IsExtentVisible;
                IsVertexEditingEnabled = !IsVertexEditingEnabled;
            }
        }

        protected override IReadOnlyList<IndicatorPart> GetIndicatorParts(out GeometryDrawing targetDrawing)
        {
            var parts = base.GetIndicatorParts(out targetDrawing);

            // The outline is hittable only when the user may select the item.
            var condition = Item.CanUserSelect
                ? HittablePart.All
                : HittablePart.None;

            // A null drawing, pen or brush, or an opacity of 0.5 or less, skips the outline. The
            // outline pen is black at alpha 102, one unit thicker than the target pen, and is
            // placed first in the list.
            if (targetDrawing?.Pen?.Brush?.Opacity is > 0.5)
            {
                var thickness = targetDrawing.Pen?.Thickness ?? 5;
                var pen = new System.Windows.Media.Pen(new SolidColorBrush(Color.FromArgb(102, 0, 0, 0)), thickness + 1);

                parts = parts
                    .Prepend(new IndicatorStroke(new GeometryDrawing(null, pen, targetDrawing.Geometry), condition))
                    .ToList();
            }

            return parts;
        }
    }
}
