using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using OblaRo.Graphics.Composition;
using OblaRo.Graphics.Media;
using OblaRo.Media;
using OblaRo.Spatial;
using SkiaSharp;
using System.Windows.Media.Imaging;

namespace OblaRo.Graphics.Rendering;

/// <summary>
/// The WPF platform's OpenGL-backed Skia render target.
/// </summary>
/// <remarks>
/// <para>
/// Presentation has several paths. The path is chosen the first time the
/// target is drawn into, and the <c>OBLARO_GL_PRESENT</c> environment
/// variable can force the read-back path:
/// </para>
/// <list type="bullet">
///     <item>A platform present path installed through
///         <see cref="PlatformPresentFactory"/>. It is used whenever a
///         factory is registered; the <c>iosurface</c> value only changes
///         what is logged.
///     </item>
///     <item>Direct3D 9Ex: <see cref="AngleD3DImageRenderTarget"/>. The
///         frame is handed to a <see cref="System.Windows.Interop.D3DImage"/>
///         over ANGLE shared textures, with no read-back in the present path.
///         Used when no factory is registered and the device supports it.
///     </item>
///     <item><c>bitmap</c> — <see cref="WriteableBitmapGlRenderTarget"/>'s
///         read-back: the rendered frame is read out of the GL framebuffer
///         into a <see cref="WriteableBitmap"/>. Forced by the environment
///         value, and the fallback whenever another path fails.
///     </item>
/// </list>
/// <para>
/// Everything else delegates to whichever path was chosen.
/// </para>
/// </remarks>
public sealed class WpfGlRenderTarget : Disposable, ISkiaRenderTarget, IWriteableBitmapRenderTarget, ID3DImageRenderTarget, IPresenterRenderTarget, IPresentStatsSource, IGpuTimingSource
{
    /// <summary>Environment variable selecting the present path (<c>bitmap</c> forces the read-back path).</summary>
    public const string EnvironmentVariable = "OBLARO_GL_PRESENT";

    private readonly IGlRenderDevice _glDevice;
    private SkiaRenderTarget? _inner;
    private int _consumers;

    /// <summary>
    /// Optional platform factory for the non-readback present paths.
    /// </summary>
    /// <remarks>
    /// When set, it is preferred over the Direct3D and read-back paths unless
    /// the read-back path is forced.
    /// </remarks>
    public static Func<IGlRenderDevice, SkiaRenderTarget>? PlatformPresentFactory { get; set; }

    private readonly object _createLock = new();

    /// <summary>
    /// Creates the render target for one device.
    /// </summary>
    /// <remarks>
    /// The present path is chosen on first use and not revisited afterwards.
    /// </remarks>
    public WpfGlRenderTarget(IGlRenderDevice glDevice)
    {
        _glDevice = glDevice;
    }

    // The inner target is created on first use, once, under the lock.
    private SkiaRenderTarget Inner
    {
        get
        {
            if (_inner is { } cached)
            {
                return cached;
            }

            lock (_createLock)
            {
                // Re-checks under the lock, so two threads racing past the unlocked read still
                // create only one inner target; the unlocked read on line 84 keeps the common path
                // lock-free once it is set.
                return _inner ??= Create();
            }
        }
    }

    private SkiaRenderTarget Create()
    {
        // Trimmed and lower-cased, so " Bitmap " also forces read-back; an unset variable yields
        // null, which matches no value and leaves path selection to the factory and device checks.
        var forced = Environment.GetEnvironmentVariable(EnvironmentVariable)?.Trim().ToLowerInvariant();
        // Read once into a local so a concurrent change to the static property cannot make the
        // null check and the call see different factories.
        var factory = PlatformPresentFactory;

        SkiaRenderTarget target;
        // A registered factory wins over Direct3D even when the device supports it; only the
        // forced "bitmap" value bypasses it.
        if (forced != "bitmap" && factory is not null)
        {
            try
            {
                target = factory(_glDevice);
                Log.Info(forced == "iosurface"
                    ? $"Presentation display: {target} ({EnvironmentVariable}={forced})."
                    : $"Presentation display: {target}.");
            }
            catch (Exception ex)
            {
                // A peer that cannot produce the platform target must not
                // fail rendering altogether.
                Log.Warning("Presentation display: the platform present path refused; falling back to the bitmap copy.", details: ex.ToString());
                target = new WriteableBitmapGlRenderTarget(_glDevice);
            }
        }
        else if (forced != "bitmap" && AngleD3DImageRenderTarget.IsSupported(_glDevice))
        {
            try
            {
                target = new AngleD3DImageRenderTarget(_glDevice);
                Log.Info("Presentation display: D3DImage over ANGLE shared textures (no read-back).");
            }
            catch (Exception ex)
            {
                // Machine-level failure (no device, no ANGLE shared textures).
                // State it and keep rendering.
                Log.Warning("Presentation display: Direct3D 9Ex is not available; falling back to the bitmap copy.", details: ex.ToString());
                target = new WriteableBitmapGlRenderTarget(_glDevice);
            }
        }
        else
        {
            target = new WriteableBitmapGlRenderTarget(_glDevice);
            // "iosurface" without a factory still ends in read-back; only the log level differs,
            // to flag the unmet request.
            if (forced == "iosurface")
            {
                Log.Warning($"Presentation display: {EnvironmentVariable}={forced} but this platform registers no present path; WriteableBitmap read-back.");
            }
            else
            {
                Log.Info(forced == "bitmap"
                    ? $"Presentation display: WriteableBitmap read-back ({EnvironmentVariable}={forced})."
                    : "Presentation display: WriteableBitmap read-back.");
            }
        }

        // Events are re-raised with this object as sender, so subscribers never see the inner
        // target. Subscribing here rather than at construction means handlers attached to this
        // object before first use still receive events, because the forwarders read the outer
        // event at raise time.
        target.ResolutionChanged += (_, e) => ResolutionChanged?.Invoke(this, e);
        if (target is IWriteableBitmapRenderTarget native)
        {
            native.BitmapChanged += (_, e) => BitmapChanged?.Invoke(this, e);
        }
        if (target is ID3DImageRenderTarget gpu)
        {
            gpu.ImageChanged += (_, e) => ImageChanged?.Invoke(this, e);
            // Consumers may have attached before the surface existed; replay
            // them so the surface is not recycled under the last attachment.
            for (var i = 0; i < _consumers; i++)
            {
                gpu.AttachConsumer();
            }
        }
        return target;
    }

    /// <inheritdoc />
    public void AttachConsumer()
    {
        // Counted even before the inner target exists; Create replays the count once a Direct3D
        // target is made. A read-back target ignores the count.
        ID3DImageRenderTarget? gpu;
        lock (_createLock)
        {
            _consumers++;
            // Captured under the lock together with the count change, so the count and the
            // forwarded call stay consistent with the replay in Create; the forward itself happens
            // outside the lock.
            gpu = _inner as ID3DImageRenderTarget;
        }
        gpu?.AttachConsumer();
    }

    /// <inheritdoc />
    public void DetachConsumer()
    {
        ID3DImageRenderTarget? gpu;
        lock (_createLock)
        {
            // The count can go negative if Detach is called more often than Attach; a later Create
            // would then replay no attachments, since the loop runs only for positive counts.
            _consumers--;
            gpu = _inner as ID3DImageRenderTarget;
        }
        gpu?.DetachConsumer();
    }

    /// <inheritdoc />
    public ISkiaFrameContext BeginFrame(FrameRenderInfo renderInfo, IBindingContext? bindingContext)
        => Inner.BeginFrame(renderInfo, bindingContext);

    /// <inheritdoc />
    public bool BeginRender(SizeI dimensions) => Inner.BeginRender(dimensions);

    /// <inheritdoc />
    public void EndRender(IEnumerable<ExtentI> dirty, bool presentable = true) => Inner.EndRender(dirty, presentable);

    /// <inheritdoc />
    public Task<Raster?> EncodeAsImage(RasterEncoding encoding = RasterEncoding.Png, CancellationToken ct = default)
    {
        // Does not create the inner target: encoding before any frame was begun has nothing to
        // encode, so it throws instead of picking a present path as a side effect.
        if (_inner is not { } inner)
        {
            throw new InvalidOperationException("No content has been rendered.");
        }
        return inner.EncodeAsImage(encoding, ct);
    }

    /// <inheritdoc />
    protected override void Dispose(bool disposing)
    {
        // After disposal _inner is null, so the properties and statistics below fall back to their
        // defaults, and a later call through Inner would create a fresh target.
        base.Dispose(disposing);
        if (disposing)
        {
            _inner?.Dispose();
            _inner = null;
        }
    }

    /// <inheritdoc />
    public event EventHandler? ResolutionChanged;
    /// <inheritdoc />
    public event EventHandler? BitmapChanged;
    /// <inheritdoc />
    public event EventHandler? ImageChanged;

    /// <inheritdoc />
    public SizeI Resolution => _inner?.Resolution ?? default;
    /// <inheritdoc />
    public SKCanvas? Canvas => _inner?.Canvas;
    /// <inheritdoc />
    public SKSurface? Surface => _inner?.Surface;

    /// <inheritdoc />
    public SkiaRenderTarget? ActiveTarget => _inner;

    /// <inheritdoc />
    public override string ToString() => _inner switch
    {
        AngleD3DImageRenderTarget => "D3DImage shared-texture present (no read-back)",
        WriteableBitmapGlRenderTarget => "WriteableBitmap read-back present",
        null => "present path not chosen yet",
        _ => _inner.ToString() ?? _inner.GetType().Name,
    };

    // Presenter delegation goes through the active path's own
    // IPresenterRenderTarget and nothing else.
    /// <inheritdoc />
    public System.Windows.UIElement? CreatePresenter() => (_inner as IPresenterRenderTarget)?.CreatePresenter();
    /// <inheritdoc />
    public void ReleasePresenter(System.Windows.UIElement presenter) => (_inner as IPresenterRenderTarget)?.ReleasePresenter(presenter);

    /// <summary>
    /// The backing <see cref="WriteableBitmap"/> when the active path has one;
    /// <b>null</b> otherwise.
    /// </summary>
    public WriteableBitmap? Bitmap => (_inner as IWriteableBitmapRenderTarget)?.Bitmap;
    /// <summary>
    /// The backing <see cref="System.Windows.Interop.D3DImage"/> when the
    /// Direct3D path was chosen; <b>null</b> otherwise.
    /// </summary>
    public System.Windows.Interop.D3DImage? Image => (_inner as ID3DImageRenderTarget)?.Image;

    /// <summary>Present time since the last call — delegates to the active path (zero until one is bound).</summary>
    public long TakePassPresentTicks() => (_inner as IPresentStatsSource)?.TakePassPresentTicks() ?? 0;

    /// <inheritdoc />
    public long PresentedFrames => (_inner as IPresentStatsSource)?.PresentedFrames ?? 0;
    /// <inheritdoc />
    public long CoalescedFrames => (_inner as IPresentStatsSource)?.CoalescedFrames ?? 0;
    /// <inheritdoc />
    public long HandOffTicks => (_inner as IPresentStatsSource)?.HandOffTicks ?? 0;
    /// <inheritdoc />
    public long PublishLatencyTicks => (_inner as IPresentStatsSource)?.PublishLatencyTicks ?? 0;

    /// <inheritdoc />
    /// <remarks>
    /// Delegates to the active path; false until one is bound.
    /// </remarks>
    public bool IsTiming => (_inner as IGpuTimingSource)?.IsTiming ?? false;
    /// <inheritdoc />
    public long CurrentTimedFrame => (_inner as IGpuTimingSource)?.CurrentTimedFrame ?? 0;

    /// <inheritdoc />
    public bool TryTakeResolved(out long timedFrame, out long nanoseconds)
    {
        // Without a timing-capable path there is never a resolved result; the out values are
        // zeroed because C# requires them to be assigned on every return.
        if (_inner is IGpuTimingSource timed)
        {
            return timed.TryTakeResolved(out timedFrame, out nanoseconds);
        }
        timedFrame = 0;
        nanoseconds = 0;
        return false;
    }
}
