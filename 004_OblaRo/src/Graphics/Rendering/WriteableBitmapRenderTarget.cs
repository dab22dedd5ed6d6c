/*
 * Skia draws straight into a WriteableBitmap's back buffer on the WPF application dispatcher, with
 * no intermediate copy. CreateSurface makes a new bitmap for each surface, publishes it through
 * Bitmap and BitmapChanged, and wraps its back buffer in an SKSurface; OnEndRender then marks the
 * drawn extents dirty so WPF shows them.
 */
using System;
using OblaRo.Spatial;
using OblaRo.Threading;
using SkiaSharp;
using WriteableBitmap = System.Windows.Media.Imaging.WriteableBitmap;

namespace OblaRo.Graphics.Rendering;

public class WriteableBitmapRenderTarget : SkiaRenderTarget, IWriteableBitmapRenderTarget
{
    // The BitmapChanged event tells subscribers a new Bitmap is available.
    public WriteableBitmapRenderTarget()
        : base(new DispatcherProxy(System.Windows.Application.Current.Dispatcher))
    {
    }

    protected override SKSurface CreateSurface(SKImageInfo info)
    {
        base.Dispatcher.ThrowIfNotSynchronized();

        var bitmap = new WriteableBitmap(info.Width, info.Height, 96, 96, System.Windows.Media.PixelFormats.Pbgra32,
            null);
        this.Bitmap = bitmap;
        this.BitmapChanged?.Invoke(this, EventArgs.Empty);
        // The surface writes into the bitmap's memory using the bitmap's own stride.
        return SKSurface.Create(info, bitmap.BackBuffer, bitmap.BackBufferStride);
    }

    protected override void OnEndRender(System.Collections.Generic.IEnumerable<ExtentI> dirty, bool presentable)
    {
        base.Dispatcher.ThrowIfNotSynchronized();
        base.OnEndRender(dirty, presentable);

        if (!presentable) return;

        if (this.Bitmap is { } bitmap)
        {
            // If the lock is not taken within 10 ms, this frame's dirty rects are not reported,
            // although its pixels are already drawn.
            if (!bitmap.TryLock(new System.Windows.Duration(TimeSpan.FromMilliseconds(10))))
                return;
            
            try
            {
                // Update dirty rects
                foreach (var r in dirty)
                    bitmap.AddDirtyRect(new System.Windows.Int32Rect(r.X, r.Y, r.Width, r.Height));
            }
            finally
            {
                bitmap.Unlock();
            }
        }
    }

    public event EventHandler? BitmapChanged;

    public WriteableBitmap? Bitmap { get; private set; }
}
