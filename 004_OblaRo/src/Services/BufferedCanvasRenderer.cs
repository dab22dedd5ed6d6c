/*
 * Abstract base for renderers that turn an owner's active canvas into images and into a display
 * brush. The public capture helpers all call the abstract Capture(clearBackground,
 * clipToMediaBounds, splitLayers) with (true, true, false) and take its first drawing as a bitmap.
 * They can rescale it to a requested pixel height and encode it as PNG for the clipboard or a
 * file. Reference counting wires up resolution tracking: the first reference subscribes to the
 * context's ResolutionChanged and the last one unsubscribes. Each change reaches
 * OnResolutionChanged, which starts the subclass's RefreshBrush without awaiting it; subclasses
 * publish the result through Brush.
 */
using Humanizer;
using OblaRo.Collections;
using OblaRo.Controls.Drawing;
using OblaRo.Drawing;
using OblaRo.Extensions;
using OblaRo.Printing;
using OblaRo.Threading;
using Silk.NET.Core.Native;
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Brush = System.Windows.Media.Brush;
using ImageDrawing = System.Windows.Media.ImageDrawing;

namespace OblaRo.Services
{
    public abstract partial class BufferedCanvasRenderer : ReferenceCounter,
        IBufferedCanvasRenderer, IHasCanvasContext
    {
        #region -- Private Fields --

        private Brush _brush;

        #endregion

        #region -- Constructors --

        public BufferedCanvasRenderer(ICanvasList owner)
        {
            Owner = owner;
        }

        #endregion

        #region -- Public Methods --

        public virtual void InvalidateCache()
        {
        }

        /// <summary>
        /// Does nothing when no bitmap is captured. The clipboard work runs on the application's
        /// dispatcher, since WPF clipboard calls need its UI thread. The image goes on the
        /// clipboard twice: as a plain bitmap and as a "PNG" stream.
        /// </summary>
        public async Task CopyToClipboard(int? verticalResolution = null)
        {
            var capture = await CaptureBitmap();
            if (capture is not null)
            {
                if (verticalResolution is not null)
                {
                    // The same factor scales both axes, so the aspect ratio is kept; for example,
                    // verticalResolution 1080 on a 540-pixel-high capture gives scale 2.0 and a
                    // 1080-pixel-high result.
                    var scale = (float)verticalResolution.Value / (float)capture.PixelHeight;
                    capture = new TransformedBitmap(capture, new ScaleTransform(scale, scale));
                }

                var stream = new MemoryStream();
                var encoder = new PngBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create(capture));
                encoder.Save(stream);
                await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    System.Windows.Clipboard.Clear();
                    var data = new DataObject();
                    data.SetImage(capture);
                    data.SetData("PNG", stream, false);
                    // Passing true asks WPF to keep the data on the clipboard after the
                    // application exits, and the stream is closed only after this call.
                    System.Windows.Clipboard.SetDataObject(data, true);
                    stream.Close();
                });
            }
        }

        public async Task SaveToFile(string path, int? verticalResolution = null)
        {
            var capture = await CaptureBitmap();
            if (capture is not null)
            {
                if (verticalResolution is not null)
                {
                    var scale = (float)verticalResolution.Value / (float)capture.PixelHeight;
                    capture = new TransformedBitmap(capture, new ScaleTransform(scale, scale));
                }

                // FileMode.Create overwrites any existing file at the path.
                var stream = new FileStream(path, FileMode.Create);
                var encoder = new PngBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create(capture));
                encoder.Save(stream);
                stream.Close();
            }
        }

        public async Task<BitmapSource> CaptureBitmap()
        {
            // Null when Capture returns no drawing or when the drawing's ImageSource is not a
            // BitmapSource.
            return (await Capture())?.ImageSource as BitmapSource;
        }

        public async Task<ImageDrawing> Capture()
        {
            // Clears the background, clips to the media bounds and captures one image, not one per
            // layer; FirstOrDefault yields null if nothing was captured.
            return (await Capture(true, true, false)).FirstOrDefault();
        }

        public abstract Task<IReadOnlyArray<ImageDrawing>> Capture(bool clearBackground,
            bool clipToMediaBounds, bool splitLayers);

        #endregion

        #region -- Protected Methods --

        protected abstract Task RefreshBrush();

        /// <summary>
        /// Refreshes the brush for the canvas context's new resolution.
        /// </summary>
        protected virtual void OnResolutionChanged()
        {
            RefreshBrush().HandleFaulted();
        }

        protected abstract void CreateBuffer();

        protected abstract void DestroyBuffer();

        protected override void OnFirstReferenceAdded(CancellationToken token)
        {
            base.OnFirstReferenceAdded(token);

            // Checked after the base call, so a cancelled token leaves the ResolutionChanged
            // handler unsubscribed.
            token.ThrowIfCancellationRequested();

            CanvasContext.ResolutionChanged += HandleResolutionChanged;
        }

        protected override void OnLastReferenceRemoved()
        {
            // Unsubscribes before the base teardown, the reverse of the order used in
            // OnFirstReferenceAdded.
            CanvasContext.ResolutionChanged -= HandleResolutionChanged;

            base.OnLastReferenceRemoved();
        }

        private void HandleResolutionChanged(object? sender, ValueChangeEventArgs<OblaRo.Spatial.SizeI> e)
        {
            OnResolutionChanged();
        }

        #endregion

        #region -- Properties --

        /// <summary>
        /// Read through Owner on every access rather than stored, so it follows whatever context
        /// the owner currently reports.
        /// </summary>
        public ICanvasContext CanvasContext => Owner.CanvasContext;

        public IDispatcher Dispatcher => CanvasContext.Dispatcher;

        public Brush Brush
        {
            get => _brush;

            protected set
            {
                // Returns early when SetProperty reports false, so BrushChanged and the property
                // notification are raised only when it returns true.
                if (!Notifier.SetProperty(ref _brush, value))
                {
                    return;
                }

                Notifier.RaiseEvent(BrushChanged);
                OnPropertyChanged();
            }
        }

        public ICanvasList Owner { get; }

        object IHasOwner.Owner => Owner;

        #endregion

        #region -- Events --

        public event EventHandler BrushChanged;

        #endregion
    }
}
