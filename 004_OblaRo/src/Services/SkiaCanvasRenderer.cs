/*
 * SkiaSharp-based renderer, registered for both the Skia and image-stamper renderer interfaces. To
 * capture, it allocates a Bgra32 WriteableBitmap sized to the capture bounds, points a Skia
 * surface at its back buffer and draws the active canvas straight into it. All Skia and bitmap
 * work runs on the canvas context's dispatcher. A separate resolution-sized bitmap, _buffer, is
 * made by CreateBuffer and dropped by DestroyBuffer, with two flags guarding against overlap.
 * RefreshBrush wraps this bitmap in an ImageBrush that is exposed as Brush.
 */
using OblaRo.Collections;
using OblaRo.Controls.Drawing;
using OblaRo.Drawing;
using OblaRo.Extensions;
using OblaRo.Logging;
using OblaRo.Spatial;
using OblaRo.Threading;
using SkiaSharp;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Colors = OblaRo.Drawing.Colors;
using Point = OblaRo.Spatial.Point;
using ImageDrawing = System.Windows.Media.ImageDrawing;
using Rect = System.Windows.Rect;
using Size = OblaRo.Spatial.Size;
using SolidColorBrush = OblaRo.Drawing.SolidColorBrush;

namespace OblaRo.Services
{
    [ServiceRegistration(CreationPolicy.Any, typeof(ISkiaCanvasRenderer), typeof(IImageStamperCanvasRenderer))]
    public class SkiaCanvasRenderer : BufferedCanvasRenderer, ISkiaCanvasRenderer, IImageStamperCanvasRenderer
    {
        #region -- Private Fields --

        private bool _isCreatingBuffer;
        private bool _isDestroyingBuffer;

        private WriteableBitmap _buffer;

        #endregion

        #region -- Constructors --

        public SkiaCanvasRenderer(ICanvasList owner) : base(owner)
        {
        }

        #endregion

        #region -- Public Methods --


        /// <summary>
        /// Runs wholly on the context's dispatcher. It returns an empty array when the context has
        /// a zero width or height, when there is no active canvas, or when clipping finds empty
        /// foreground bounds. Requesting split layers throws NotSupportedException.
        /// </summary>
        public override async Task<IReadOnlyArray<ImageDrawing>> Capture(bool clearBackground,
            bool clipToMediaBounds, bool splitLayers)
        {
            return await CanvasContext.Dispatcher.InvokeAsyncChecked(async () =>
            {
                var resolution = CanvasContext.Resolution;
                if (resolution.Width == 0 || resolution.Height == 0 ||
                    Owner.ActiveCanvas is not {} canvas)
                {
                    return ReadOnlyArray<ImageDrawing>.Empty;
                }

                var imageDrawings = new List<ImageDrawing>();
                try
                {
                    _ = clearBackground;
                    if (splitLayers)
                    {
                        throw new NotSupportedException();
                    }
                    else
                    {
                        Extent? captureBounds = null;
                        if (clipToMediaBounds)
                        {
                            var captureFgBounds = canvas.GetForegroundBounds();
                            var captureFgSize = captureFgBounds.Size;
                            if (captureFgSize.IsEmpty)
                            {
                                return ReadOnlyArray<ImageDrawing>.Empty;
                            }

                            // Foreground bounds are in the canvas's own space; Transforms.ToParent
                            // maps them into the context's space, which the full-resolution branch
                            // below also uses.
                            captureBounds = captureFgBounds.Transform(canvas.Transforms.ToParent);
                        }
                        else
                        {
                            captureBounds = new Extent(Point.Origin, canvas.CanvasContext.Resolution.ToSize());
                        }
                        var captureSize = captureBounds.Value.Size;

                        // The bitmap is sized to the capture bounds, not to the full context
                        // resolution, so a clipped capture yields a smaller image.
                        resolution = captureSize.ToSizeI();

                        var renderTarget = new WriteableBitmap(resolution.Width, resolution.Height, 96,
                            96, PixelFormats.Bgra32, null);
                        await Render(canvas, renderTarget, captureBounds);
                        // Frozen after rendering so the bitmap and the drawing built on it can be
                        // used from threads other than the dispatcher's.
                        renderTarget.Freeze();

                        var rect = new Rect(0, 0, renderTarget.PixelWidth, renderTarget.PixelHeight);
                        var imageDrawing = new ImageDrawing(renderTarget, rect);

                        imageDrawing.Freeze();
                        imageDrawings.Add(imageDrawing);
                    }

                    return imageDrawings.AsReadOnlyArray();
                }
                finally
                {
                    _ = clearBackground;
                }
            });
        }

        #endregion

        #region -- Protected Methods --

        /// <summary>
        /// If sourceBounds is null, the region starts at the origin and spans the source's full
        /// height, with its width set from that height by the destination's aspect ratio. Failures
        /// inside the locked section, including a null surface, are logged rather than rethrown. A
        /// lock that can't be taken within 10 ms throws TimeoutException instead.
        /// </summary>
        protected async Task Render(Canvas source, WriteableBitmap destination, Extent? sourceBounds = null)
        {
            await CanvasContext.Dispatcher.InvokeAsyncChecked(() =>
            {
                var size = new Size((float)destination.PixelWidth, (float)destination.PixelHeight);
                var destinationAspect = size.Aspect;
                var skaleBounds = sourceBounds ?? new Extent(0, 0,
                    source.Bounds.Height * destinationAspect.Ratio, source.Bounds.Height);

                if (destination.TryLock(TimeSpan.FromMilliseconds(10)))
                {
                    try
                    {
                        var info = new SKImageInfo(destination.PixelWidth, destination.PixelHeight, SKColorType.Bgra8888);
                        // The surface wraps the bitmap's back buffer directly, so Skia's pixels
                        // land in the WriteableBitmap with no extra copy.
                        using (var surface = SKSurface.Create(info, destination.BackBuffer, destination.BackBufferStride))
                        {
                            if (surface is null)
                            {
                                throw new Exception($"Failed to create surface for rendering (size is {info.Width}x{info.Height})");
                            }
                            // Maps source units to pixels by height: bounds 1000 units high drawn
                            // into a 500-pixel-high bitmap give preScale 2. The translation moves
                            // the bounds' top-left corner to the origin.
                            var preScale = skaleBounds.Height / (float)destination.PixelHeight;
                            var preTranslate = -skaleBounds.TopLeft.ToVector();
                            var m = new ScaleTranslateMatrix(new OblaRo.Spatial.Vector(preScale), preTranslate);
                            surface.Canvas.SetMatrix(m);

                            surface.Canvas.Clear(Colors.White);
                            var parameters = new SkiaDrawingParameters { ForceAll = true };
                            // These assignments change the source canvas's styles and are not
                            // restored afterwards, so later draws of the canvas see a null canvas
                            // fill and a white media-container fill.
                            source.Style.Fill = null;
                            source.MediaContainer.Style.Fill = new SolidColorBrush(Colors.White);
                            surface.Canvas.Draw(source, parameters);
                        }
                        // Marks the whole bitmap dirty so WPF shows the new pixels. When drawing
                        // throws, this step is skipped, and the unlock in finally still runs.
                        destination.AddDirtyRect(new Int32Rect(0, 0, info.Width, info.Height));
                    }
                    catch (Exception ex)
                    {
                        Log.Handle(ex, LogAspect.Render);
                    }
                    finally
                    {
                        destination.Unlock();
                    }
                }
                else
                {
                    throw new TimeoutException();
                }
            });
        }

        /// <summary>
        /// Returns without touching Brush while no buffer exists. Resolution is read before
        /// dispatching, so the viewbox uses the value current at call time.
        /// </summary>
        protected override async Task RefreshBrush()
        {
            var resolutionScale = CanvasContext.ResolutionScale;
            var resolution = CanvasContext.Resolution;
            if (_buffer is not {} buffer)
            {
                return;
            }

            await CanvasContext.Dispatcher.InvokeAsyncChecked(() =>
            {
                // An existing ImageBrush is updated in place; otherwise a new brush is assigned
                // through the Brush setter, which raises BrushChanged.
                if (Brush is ImageBrush brush)
                {
                    brush.Viewbox = new Rect(0, 0, resolution.Width, resolution.Height);
                    brush.ImageSource = buffer;
                }
                else
                {
                    // Absolute units make the viewbox a pixel rectangle of the buffer, for example
                    // 0,0 to 1920×1080 at that resolution.
                    brush = new ImageBrush(buffer)
                    {
                        Viewbox = new Rect(0, 0, resolution.Width, resolution.Height),
                        ViewboxUnits = BrushMappingMode.Absolute
                    };
                    _ = brush.CanFreeze;
                    Brush = brush;
                }
            });
        }

        /// <summary>
        /// The size is taken on the calling thread, but the bitmap is made on the dispatcher. The
        /// returned task is not awaited, so this method returns before the buffer exists. A call
        /// made while another creation or a destruction is in progress does nothing.
        /// </summary>
        protected override void CreateBuffer()
        {
            var size = CanvasContext.Resolution;
            CanvasContext.Dispatcher.InvokeAsyncChecked(() =>
            {
                if (_isCreatingBuffer || _isDestroyingBuffer)
                {
                    return;
                }
                try
                {
                    _isCreatingBuffer = true;
                    _buffer = new WriteableBitmap(size.Width, size.Height, 96, 96, PixelFormats.Bgra32, null);
                }
                finally
                {
                    _isCreatingBuffer = false;
                }
                // Runs after the new bitmap is stored, so the brush refresh picks up this buffer.
                OnResolutionChanged();
            });
        }

        /// <summary>
        /// Only clears the field, on the calling thread; Brush keeps whatever ImageSource it
        /// already has.
        /// </summary>
        protected override void DestroyBuffer()
        {
            if (_isCreatingBuffer || _isDestroyingBuffer)
            {
                return;
            }
            try
            {
                _isDestroyingBuffer = true;
                _buffer = null;
            }
            finally
            {
                _isDestroyingBuffer = false;
            }
        }

        #endregion
    }
}
