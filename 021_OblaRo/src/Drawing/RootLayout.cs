using OblaRo.Spatial;

#nullable enable

namespace OblaRo.Drawing
{
    /// <summary>
    ///     Represents the root layout for a <see cref="CanvasDrawing" /> object, whose layout bounds are the same as the
    ///     canvas size and whose transform converts the canvas coordinates to logical/draw-area coordinates.
    /// </summary>
    public class RootLayout : Layout
    {
        public RootLayout(ICanvasContext canvasContext)
        {
            Guard.IsNotNull(canvasContext, nameof(CanvasContext));
            CanvasContext = canvasContext;
        }

        private ICanvasContext CanvasContext { get; }

        #region Overrides of Layout

        /// <summary>
        /// The only state is the canvas context, which CloneEmpty already passes on, so nothing
        /// needs copying.
        /// </summary>
        public override void CopyTo(Layout? destination, bool deepCopy = false)
        {
        }

        public override LayoutTransformChanges UpdateTransforms(ILayoutTransforms? parentTransforms, LayoutTransforms result)
        {
            var size = CanvasContext.Size;
            // The scale is resolution divided by canvas size on each axis. A 1920x1080 canvas at a
            // 960x540 resolution gives 0.5.
            var transform = new ScaleTranslateMatrix((Vector)(CanvasContext.Resolution.ToSize() / CanvasContext.Size));
            return result.Update(size, transform);
        }

        public override Layout CloneEmpty() => new RootLayout(CanvasContext);

        #endregion
    }
}
