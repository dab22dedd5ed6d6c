#region Using Directives

using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

using OblaRo.Graphics;
using OblaRo.Graphics.Composition;
using OblaRo.Graphics.Media;
using OblaRo.Logging;
using OblaRo.Media;
using OblaRo.Spatial;
using OblaRo.Threading;
using OblaRo.Graphics.Rendering;

using SkiaSharp;

#endregion // Using Directives

namespace OblaRo.Graphics.Rendering;

/// <summary>Base Skia raster render target, shared between the desktop window host and the headless capture target.</summary>
/// <remarks>
/// <para>A render target is the outermost owner of Skia's committed-resource graph. Revisions never dispose
/// native objects directly; resources retired during frame N normally die at the start of frame N+2, after
/// presentation has flushed and the previous frame's present fence has signaled.</para>
/// <para>The <see cref="Dispatcher"/> is the context authority. Frame services are serialized on it; the
/// presentation subclass runs <see cref="ISkiaRenderer.Render"/> itself on a background dispatcher and only
/// flips the returned snapshot on the UI thread.</para>
/// </remarks>
public class SkiaRenderTarget : Disposable, ISkiaRenderTarget, IGpuTimingSource
{
    /// <summary>
    /// Parameterless construction runs on the synchronous default dispatcher, which also owns a
    /// fresh retired-resource set.
    /// </summary>
    public SkiaRenderTarget()
        : this(SynchronousDispatcher.Default)
    {
    }

    /// <summary>Creates a new render target on the specified <paramref name="dispatcher"/>.</summary>
    /// <remarks>
    /// <para>All settings an inheritor needs are provided here, so the ctor can use them to control all of its
    /// functionality. This base class ctor has no <see langword="virtual" /> calls as a result. Virtual calls
    /// are still made through the <see cref="BeginRender(SizeI)"/> and <see cref="EndRender(IEnumerable{ExtentI}, bool)"/>
    /// methods, inheritors are responsible for ensuring that their virtual calls are safe, in those methods'
    /// calling contexts.</para>
    /// <para>It's OK if the caller re-uses the same dispatcher over and over when creating instances of this
    /// class.</para>
    /// </remarks>
    protected SkiaRenderTarget(IDispatcher dispatcher, RetiredResources? retired = null)
    {
        Dispatcher = dispatcher;
        // Only a retired set created here is disposed with this target; one passed in belongs to
        // the caller and may be shared.
        _ownsRetired = (retired is null);
        Retired      = retired ?? new RetiredResources(dispatcher);
        // The image cache hands its evictions to the retired set, so it must be built after
        // Retired is assigned.
        _imageCache  = new SkiaImageCache(Retired, 16);
    }
    #region Data

    private readonly SkiaImageCache _imageCache;
    private readonly bool           _ownsRetired;
    private IGlContext?             _timingContext;
    private GlFrameTimer?           _gpuTimer;
    private bool                    _gpuTimerUnsupported;
    private long                    _currentTimedFrame;
    public event EventHandler?      ResolutionChanged;

    #endregion // Data

    #region Public members

    /// <summary>
    /// Each frame context shares this target's image cache, so cached images outlive single frames.
    /// </summary>
    public ISkiaFrameContext BeginFrame(FrameRenderInfo renderInfo, IBindingContext bindingContext)
            => new SkiaFrameContext(renderInfo, bindingContext, _imageCache);

    /// <summary>Whether this target rasterizes capture renders (chroma-key logos, solid background). True for
    /// the capture target — its inheritor sets it — false for the window host.</summary>
    public bool IsCapture { get; init; }

    /// <summary>Whether a capture rasterization should omit the foreground chrome (logos) layer. Only the
    /// capture target sets it, for secondary outputs that draw their own logo.</summary>
    public bool ExcludesChrome { get; init; }

    public bool BeginRender(SizeI dimensions)
    {
        // An empty size renders nothing and leaves the existing surface and resolution untouched;
        // callers must skip EndRender when this returns false.
        if (dimensions.IsEmpty)
            return false;

        var info = new SKImageInfo(dimensions.Width, dimensions.Height, SKColorType.Bgra8888, SKAlphaType.Premul);
        // Comparing the full image info means a surface is rebuilt only when width or height
        // changes, since color and alpha type are fixed here.
        if (info != SurfaceInfo)
        {
            // The old surface is disposed before its replacement exists, so Surface is briefly
            // stale if CreateSurface throws.
            Surface?.Dispose();
            Surface = CreateSurface(info);
            SurfaceInfo = info;
            // Inheritors see the new surface before Resolution and ResolutionChanged are updated.
            OnSurfaceCreated(info);

            Resolution = dimensions;
            ResolutionChanged?.Invoke(this, EventArgs.Empty);
        }

        // The hook and GPU timing start before the retired-resource frame opens, so both run
        // inside one frame bracket.
        OnBeginRender();
        BeginGpuTiming();
        Retired.BeginFrame();
        return true;
    }

    public void EndRender(IEnumerable<ExtentI> dirty, bool presentable = true)
    {
        // Retired.EndFrame runs even if the inheritor's end hook or the timer throws, keeping
        // Begin/End pairs balanced.
        try
        {
            OnEndRender(dirty, presentable);
            EndGpuTiming();
        }
        finally
        {
            Retired.EndFrame();
        }
    }
    #endregion // Public members

    #region GPU timing

    /// <summary>Enables GPU frame timing against an OpenGL <paramref name="context"/> whose thread it is. Only targets that render
    /// on a single known GL context (the window-presentation target does, per draw context) call this; the per-frame timer is created
    /// lazily, on first use, so enabling it costs nothing in frames rendered without timing.</summary>
    protected void EnableGpuTiming(IGlContext context) => _timingContext = context;

    /// <summary>Opens a timing window around this frame's GPU work if GPU timing is enabled.</summary>
    /// <remarks>With timing off, an already-created timer is torn down instead -- timing only matters while recording, and a frame
    /// abandoned because the renderer's mailbox was full leaves no paired end anyway.</remarks>
    private void BeginGpuTiming()
    {
        // Targets that never called EnableGpuTiming skip timing entirely.
        if (_timingContext is null)
            return;

        if (!GpuTiming.IsEnabled)
        {
            // Turning timing off releases the timer, so turning it back on creates a fresh one
            // with no stale queries.
            if (_gpuTimer is not null)
            {
                _gpuTimer.Dispose();
                _gpuTimer = null;
            }
            _currentTimedFrame = 0;
            return;
        }

        // Once creation has failed, the latch keeps it from being retried until the target is
        // replaced.
        if (_gpuTimer is null && !_gpuTimerUnsupported)
        {
            _gpuTimer = GlFrameTimer.TryCreate(_timingContext);
            if (_gpuTimer is null)
            {
                _gpuTimerUnsupported = true;        // Latch: don't retry on every frame
                Log.Info($"GPU timing is on but this OpenGL context ({_timingContext.Description}) has no timer queries; "
                         + "frames stay untimed.", LogAspect.Rendering);
            }
        }

        // A stamp of 0 means the frame is untimed, whether no timer exists or Begin reports none.
        _currentTimedFrame = _gpuTimer?.Begin() ?? 0;
    }

    private void EndGpuTiming()
        => _gpuTimer?.End();

    /// <summary>Whether this target evaluates frames as timed frames a measurement consumer waits on.</summary>
    public bool IsTiming => _gpuTimer is not null;

    /// <summary>The timed-frame stamp the currently presented frame's GL work was measured under -- posted at flip
    /// so a capture pending exactly that frame labels its raster with it.</summary>
    public long CurrentTimedFrame => System.Threading.Volatile.Read(in _currentTimedFrame);

    /// <summary>Takes one resolved measurement, oldest first. Returns false if none has resolved yet.</summary>
    public bool TryTakeResolved(out long timedFrame, out long nanoseconds)
    {
        // The field is read once so a concurrent Dispose nulling it cannot fault between the check
        // and the call.
        var timer = _gpuTimer;
        if (timer is not null)
            return timer.TryTakeResolved(out timedFrame, out nanoseconds);

        timedFrame  = 0;
        nanoseconds = 0;
        return false;
    }

    #endregion // GPU timing

    /// <summary>
    /// Returns the contents of last <see cref="EndRender(IEnumerable{ExtentI}, bool)"/> as a new copy, encoded as PNG or as raw pixels.
    /// </summary>
    public virtual async Task<Raster> EncodeAsImage(RasterEncoding encoding = RasterEncoding.Png, CancellationToken ct = default)
    {
        // Ensure operation is supported
        if (encoding is not (RasterEncoding.Png or RasterEncoding.Raw))
            throw new NotSupportedException("Only PNG and raw encoding are supported.");

        // Ensure we can capture async
        if (!Dispatcher.IsSynchronized)
            return await Dispatcher.InvokeAsync(() => EncodeAsImage(encoding, ct), ct).ConfigureAwait(false);

        // Reading pixels needs a surface from at least one BeginRender; before that this throws.
        var surface = Surface
                      ?? throw new InvalidOperationException("No content has been rendered.");
        var info    = SurfaceInfo;

        // The renderer surface is premultiplied BGRA8888; raw output keeps that channel order and unmultiplies the alpha.
        if (encoding == RasterEncoding.Raw)
        {
            // Raw output reads straight into a managed buffer as unpremultiplied BGRA8888; for
            // example, 1920x1080 gives 7,680 row bytes and 8,294,400 bytes in total.
            var rawInfo = new SKImageInfo(info.Width, info.Height, SKColorType.Bgra8888, SKAlphaType.Unpremul);
            var pixels = new byte[rawInfo.BytesSize];
            // The array is pinned only for the read, since ReadPixels writes through a raw
            // pointer.
            unsafe
            {
                fixed (byte* p = pixels)
                    if (!surface.ReadPixels(rawInfo, (IntPtr)p, rawInfo.RowBytes, 0, 0))
                        throw new InvalidOperationException("Could not read pixels from SKSurface.");
            }

            return new Raster
                   {
                       Encoding    = RasterEncoding.Raw,
                       PixelFormat = RasterPixelFormat.Bgra8888,
                       Resolution  = new SizeI(info.Width, info.Height),
                       Stride      = rawInfo.RowBytes,
                       Stream      = new MemoryStream(pixels, false),    // owns the buffer; disposed with the stream
                       Quality     = 1,
                   };
        }

        // PNG
        var pngInfo = new SKImageInfo(info.Width, info.Height, SKColorType.Rgba8888, SKAlphaType.Premul);
        // PNG goes through an RGBA premultiplied bitmap that is disposed once the encoded data is
        // copied out.
        using var bmp    = new SKBitmap(pngInfo);
        if (!surface.ReadPixels(pngInfo, bmp.GetPixels(), bmp.RowBytes, 0, 0))
            throw new InvalidOperationException("Could not read pixels from SKSurface.");

        // A quality of 100 is passed to Encode.
        using var image  = bmp.Encode(SKEncodedImageFormat.Png, 100);
        if (image is null)
            throw new InvalidOperationException("Could not encode bitmap.");

        // The stream is rewound so the consumer reads from the first PNG byte.
        var ms     = new MemoryStream();
        image.SaveTo(ms);
        ms.Position = 0;

        return new Raster
               {
                   Encoding    = encoding,
                   PixelFormat = RasterPixelFormat.BitmapEncoded,
                   Resolution  = new SizeI(info.Width, info.Height),
                   Stream      = ms,
                   Quality     = 1,
               };
    }

    #region Overridables

    /// <summary>Creates a new <b> owned (i.e. disposable) </b> surface from the specified <paramref name="info"/>.</summary>
    protected virtual SKSurface CreateSurface(SKImageInfo info)
        => SKSurface.Create(info);

    /// <summary>
    /// Called every frame after the surface is settled and before timing starts.
    /// </summary>
    protected virtual void OnBeginRender()
    {
    }

    /// <summary>
    /// Called before GPU timing ends and before retired resources are released for the frame.
    /// </summary>
    protected virtual void OnEndRender(IEnumerable<ExtentI> dirty, bool presentable)
    {
    }

    /// <summary>
    /// Called only when the surface is replaced, not on every frame.
    /// </summary>
    protected virtual void OnSurfaceCreated(SKImageInfo info)
    {
    }

    protected override void Dispose(bool disposing)
    {
        // The timer is cleared before disposal and disposed on the dispatcher, because its GL
        // queries belong to that context's thread.
        base.Dispose(disposing);
        if (disposing)
        {
            var timer = _gpuTimer;
            if (timer is not null)
            {
                _gpuTimer = null;
                Dispatcher.InvokeChecked(timer.Dispose);
            }

            // The cache goes first since it retires images into the retired set, which is disposed
            // next only if this target owns it.
            _imageCache.Dispose();
            if (_ownsRetired)
                Retired.Dispose();
            Surface?.Dispose();
            Surface = null;
        }
    }
    #endregion // Overridables

    #region Props

    /// <summary>Current surface for rendering content into.</summary>
    public SKSurface? Surface { get; protected set; }

    /// <summary>The <see cref="SKImageInfo"/> whose info matches the current, existing <see cref="Surface"/>.</summary>
    private SKImageInfo SurfaceInfo { get; set; }

    /// <summary>The dispatcher the user calls this constructor on.</summary>
    public IDispatcher Dispatcher { get; }

    /// <summary>
    /// Retired is shared with the image cache and any inheritor; it is disposed here only when it
    /// was created here.
    /// </summary>
    protected RetiredResources Retired { get; }

    /// <summary>The dimensions of the current <see cref="Surface"/>.</summary>
    public SizeI Resolution { get; private set; }

    /// <summary>The canvas of the current <see cref="Surface"/>, if any.</summary>
    public SKCanvas? Canvas => Surface?.Canvas;
    #endregion // Props
}
