using System.Windows.Media;
using OblaRo.Drawing;
using OblaRo.Drawing.Shapes;
using OblaRo.Spatial;
using OblaRo.Presentation;
using OblaRo.ViewModels;
using Colors = System.Windows.Media.Colors;
using SolidColorBrush = System.Windows.Media.SolidColorBrush;

namespace OblaRo.Controls.Drawing.Indicators
{
    /// <summary>
    /// Creates a rubber band extent which is used to select graphics. The drawing of the rubber
    /// band has no benefit since rendering is determined by the target item, but it is implemented
    /// to maintain consistent API.
    /// </summary>
    public class RubberBandIndicator : PlacementIndicator
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="RubberBandIndicator"/> class.
        /// </summary>
        public RubberBandIndicator(Shape shape, ILayoutTransforms transforms, ICanvasViewModel canvasViewModel)
            : this(shape, transforms, null, canvasViewModel)
        {
        }
        /// <summary>
        /// Initializes a new instance of the <see cref="RubberBandIndicator"/> class.
        /// </summary>
        public RubberBandIndicator(ItemVisual<CanvasDrawing> pendingTarget, ILayoutTransforms transforms, ICanvasViewModel canvasViewModel)
            : this(pendingTarget.Item.Shape, transforms, pendingTarget, canvasViewModel)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="RubberBandIndicator"/> class.
        /// </summary>
        public RubberBandIndicator(Shape shape, ILayoutTransforms transforms, ItemVisual<CanvasDrawing> pendingTarget, ICanvasViewModel canvasViewModel)
            : this(CreateTargetProxy(shape, transforms, canvasViewModel.CanvasContext), pendingTarget, canvasViewModel)
        {
        }

        /// <summary>
        /// Target is a proxy drawing around the band shape. PendingTarget is a separate item, and
        /// it is null when built from a bare shape.
        /// </summary>
        public RubberBandIndicator(ItemVisual<CanvasDrawing> targetProxy,
            ItemVisual<CanvasDrawing> pendingTarget, ICanvasViewModel canvasViewModel)
            : base(targetProxy, canvasViewModel)
        {
            PendingTarget = pendingTarget;

            // ZIndex 4 places the band above the resizing indicator (1).
            ZIndex = 4;
        }

        protected override void UpdateIndicatorStyle()
        {
            base.UpdateIndicatorStyle();

            Stroke = new System.Windows.Media.Pen
            {
                LineJoin = PenLineJoin.Round,
                Thickness = 2,
                Brush = new SolidColorBrush
                {
                    Color = Colors.Black,
                    Opacity = 1
                }
            };

            Stroke.Freeze();

            // Zero shadow depth with blur 2 gives a white halo around the black stroke instead of
            // an offset shadow.
            var effect = new System.Windows.Media.Effects.DropShadowEffect
            {
                Color = Colors.White,
                Opacity = 0.8,
                Direction = 270,
                ShadowDepth = 0,
                BlurRadius = 2,
                RenderingBias = System.Windows.Media.Effects.RenderingBias.Performance
            };

            effect.Freeze();

            Effect = effect;
        }

        protected override void OnLoaded()
        {
            // References are paired: added before base loading and removed after base unloading.
            // Every load must be matched by an unload.
            Target.Item.AddReference();
            base.OnLoaded();
        }

        protected override void OnUnloaded()
        {
            base.OnUnloaded();
            Target.Item.RemoveReference();
        }

        public ItemVisual<CanvasDrawing> PendingTarget { get; }

        public static ItemVisual<CanvasDrawing> CreateTargetProxy(Shape shape,
            ILayoutTransforms transforms, ICanvasContext canvasContext)
        {
            // The proxy fill is transparent, so it draws nothing visible itself. Its layout
            // follows the transforms passed in.
            var drawing = new CanvasDrawing<FilledStyle>(shape)
            {
                Style = { Fill = OblaRo.Drawing.Brushes.Transparent },
                Layout = new ProxyLayout(transforms)
            };

            return new ItemVisual<CanvasDrawing>(drawing, canvasContext);
        }
    }
}
