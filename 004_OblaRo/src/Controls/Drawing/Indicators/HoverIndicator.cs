/*
 * Shows a hover indicator for a target visual, layered at z-index 2. It takes its hover style from
 * the canvas context's settings. When presentation settings change, it reapplies that style and
 * re-renders with its children invalidated.
 */
using OblaRo.Drawing;
using OblaRo.Spatial;
using OblaRo.ViewModels;

namespace OblaRo.Controls.Drawing.Indicators
{
    public class HoverIndicator : Indicator
    {
        public const float HoverIndicatorStrokeThickness = 4;
        public const float HoverIndicatorStrokeOpacity = 0.5f;

        public HoverIndicator(ItemVisual<CanvasDrawing> target, ICanvasViewModel canvasViewModel)
            : base(target, canvasViewModel)
        {
            ZIndex = 2;
        }

        protected override void UpdateIndicatorStyle()
        {
            // If there is no canvas context, the style is null, and null is passed on to the base
            // overload.
            var style = CanvasContext?.Settings.HoverIndicatorStyle;

            UpdateIndicatorStyle(style);
        }

        protected override void OnPresentationSettingsChanged()
        {
            base.OnPresentationSettingsChanged();

            UpdateIndicatorStyle();
            InvalidateRender(true);
        }
    }
}
