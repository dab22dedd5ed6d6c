/*
 * Renders frames into a GL framebuffer and hands each presentable frame to a WPF WriteableBitmap.
 * On the render dispatcher, OnEndRender copies the framebuffer into a pooled byte array and
 * latches it as the single pending frame, queuing PresentPending on the application dispatcher
 * only when no call is already queued. PresentPending runs on the UI thread, takes the latched
 * frame and copies it into the bitmap's back buffer, retrying a bounded number of times while the
 * bitmap is missing or has another size. OnSurfaceCreated drops any latched frame and queues
 * creation of a matching bitmap. The pending frame, queued flag, retry count and buffer pool are
 * shared across threads and guarded by _presentLock.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using OblaRo;
using OblaRo.Graphics.Composition;
using OblaRo.Graphics.Rendering;
using OblaRo.Spatial;
using OblaRo.Threading;
using SkiaSharp;
using WriteableBitmap = System.Windows.Media.Imaging.WriteableBitmap;

namespace OblaRo.Graphics.Rendering;

public class WriteableBitmapGlRenderTarget : SkiaGlRenderTarget, IWriteableBitmapRenderTarget, IPresentStatsSource
{
    /// <summary>
    /// Effect-pass present time for the stats trailer, summed across passes until
    /// <see cref="TakePassPresentTicks"/> drains it.
    /// </summary>
    public long TakePassPresentTicks() => _counters.TakePassPresentTicks();
    /// <summary>
    /// Latest copied frame waiting for upload, as pixel buffer, width and height; a newer frame
    /// replaces it.
    /// </summary>
    private System.ValueTuple<byte[], int, int>? _pending;
    /// <summary>
    /// True while a PresentPending call is queued, so later frames only replace _pending instead of
    /// queuing another call.
    /// </summary>
    private bool _presentQueued;
    /// <summary>
    /// Counts re-queues of one frame whose size did not match the bitmap; each new frame resets it.
    /// </summary>
    private int _presentRetries;
    private const int MaxPresentRetries = 8;
    private WriteableBitmap? _bitmap;

    private readonly PresentCounters _counters = new();
    private readonly object _presentLock = new();
    /// <summary>
    /// Buffers returned after upload or coalescing; a popped buffer of the wrong length is dropped,
    /// not pushed back.
    /// </summary>
    private readonly Stack<byte[]> _freeBuffers = [];
    public WriteableBitmapGlRenderTarget(IGlRenderDevice glDevice)
        : base(glDevice)
    {
    }

    protected override unsafe void OnEndRender(IEnumerable<ExtentI> dirty, bool presentable)
    {
        base.Dispatcher.ThrowIfNotSynchronized();
        base.OnEndRender(dirty, presentable);
        if (!presentable) return;
        var f = Framebuffer;
        if (f is null) return;
        var w = f.Width;
        var h = f.Height;

        // GL thread → pooled byte[] → UI-thread upload. "Frame presented to the
        // WriteableBitmap" therefore happens on the UI thread, once
        // Dispatcher.InvokeAsync lands.
        var size = w * h * 4;
        // Frames are 4 bytes per pixel, so a 1920x1080 frame needs 8,294,400 bytes; a pooled
        // buffer is reused only at exactly that length.
        byte[]? buf = null;
        lock (_presentLock)
            if (_freeBuffers.TryPop(out var b) && b.Length == size)
                buf = b;
        buf ??= new byte[size];
        var t0 = Stopwatch.GetTimestamp();
        // The framebuffer read-back time is what the stats trailer reports as pass present ticks.
        fixed (byte* p = buf) f.CopyTo((nint)p);
        _counters.AddPassPresentTicks(Stopwatch.GetTimestamp() - t0);

        bool enqueue;
        lock (_presentLock)
        {
            // A frame the UI thread has not consumed yet is superseded; its buffer goes back to
            // the pool and the drop counts as coalesced.
            if (_pending is { } old)
            {
                _freeBuffers.Push(old.Item1);
                _counters.Coalesced();
            }
            _pending = (buf, w, h);
            _presentRetries = 0;
            enqueue = !_presentQueued;
            _presentQueued = true;
        }
        if (enqueue)
            System.Windows.Application.Current?.Dispatcher.InvokeAsync(PresentPending);
        InputTrace.Mark(enqueue
            ? "present queued from the GL thread"
            : "present coalesced into the queued op (GL thread)");
    }

    private unsafe void PresentPending()
    {
        (byte[], int, int) frame;
        lock (_presentLock)
        {
            // Cleared before _pending is read, so a frame latched after this point queues a fresh
            // call.
            _presentQueued = false;
            if (_pending is not { } current) return;
            _pending = null;
            frame = current;
        }

        if (Bitmap is not { } wb || wb.PixelWidth != frame.Item2 || wb.PixelHeight != frame.Item3)
        {
            // The surface may already be queued by BitmapChanged (Dispatcher is
            // FIFO). Retry a bounded number of times before releasing the
            // pooled buffer so memory remains bounded.
            lock (_presentLock)
            {
                // Re-latch only if no newer frame arrived meanwhile and the limit of 8 is not
                // reached; otherwise the frame is dropped and its buffer pooled.
                if (_pending is null && _presentRetries < MaxPresentRetries)
                {
                    _presentRetries++;
                    _pending = frame;
                    if (!_presentQueued)
                    {
                        _presentQueued = true;
                        System.Windows.Application.Current?.Dispatcher.InvokeAsync(PresentPending);
                    }
                }
                else
                    _freeBuffers.Push(frame.Item1);
            }
            return;
        }
        var t0 = Stopwatch.GetTimestamp();
        try
        {
            wb.Lock();
            try
            {
                fixed (byte* src = frame.Item1)
                {
                    var stride = wb.BackBufferStride;
                    var rowBytes = frame.Item2 * 4;
                    // Equal strides allow one block copy; for width 100 rows are 400 bytes, and a
                    // wider back-buffer stride forces a per-row copy.
                    if (stride == rowBytes)
                        System.Buffer.MemoryCopy(src, (void*)wb.BackBuffer, (long)stride * frame.Item3,
                            frame.Item1.Length);
                    else
                        for (var y = 0; y < frame.Item3; y++)
                            System.Buffer.MemoryCopy(src + (long)y * rowBytes, (void*)(wb.BackBuffer + y * stride),
                                rowBytes, rowBytes);
                }
                // The whole frame is replaced, so the full bitmap is marked dirty.
                wb.AddDirtyRect(new System.Windows.Int32Rect(0, 0, frame.Item2, frame.Item3));
            }
            finally
            {
                wb.Unlock();
            }

            InputTrace.Mark("frame presented to the WriteableBitmap (UI thread)");
            _counters.Presented(Stopwatch.GetTimestamp() - t0);
        }
        finally
        {
            // The buffer is returned to the pool even if the upload throws.
            lock (_presentLock)
                _freeBuffers.Push(frame.Item1);
        }
    }

    public long PresentedFrames => _counters.PresentedFrames;
    /// <summary>Frames coalesced into an already-queued UI op.</summary>
    public long CoalescedFrames => _counters.CoalescedFrames;
    public long HandOffTicks => _counters.HandOffTicks;

    protected override void OnSurfaceCreated(SKImageInfo info)
    {
        base.Dispatcher.ThrowIfNotSynchronized();
        base.OnSurfaceCreated(info);
        // A frame latched for the surface just torn down must not be
        // blitted into the replacement.
        lock (_presentLock)
        {
            // The discarded frame's buffer is left to the garbage collector, and the pool is
            // emptied because its buffers may match the old size.
            if (_pending is { } discarded)
            {
                _pending = null;
            }
            _freeBuffers.Clear();
        }
        System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
        {
            // Pbgra32 is 4 bytes per pixel, matching the w*h*4 buffers copied from the
            // framebuffer.
            Bitmap = new WriteableBitmap(info.Width, info.Height, 96, 96, System.Windows.Media.PixelFormats.Pbgra32,
                null);
            this.BitmapChanged?.Invoke(this, EventArgs.Empty);
        });
    }

    public event EventHandler? BitmapChanged;


    public WriteableBitmap? Bitmap
    {
        get => _bitmap;
        private set
        {
            if (PropertyHelper.IsChanging(_bitmap, value))
                _bitmap = value;
        }
    }
}
