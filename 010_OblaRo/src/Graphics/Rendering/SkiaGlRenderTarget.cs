using OblaRo.Threading;
using SkiaSharp;

namespace OblaRo.Graphics.Rendering;

/// <summary>
/// Skia render target backed by an OpenGL framebuffer.
/// </summary>
public class SkiaGlRenderTarget : SkiaRenderTarget
{
    /// <summary>
    /// Initializes a new instance of the <see cref="SkiaGlRenderTarget"/> class.
    /// </summary>
    /// <param name="glDevice">GL rendering device.</param>
    public SkiaGlRenderTarget(IGlRenderDevice glDevice) : base(glDevice.GlContext.Dispatcher, glDevice.Retired)
    {
        GlDevice = glDevice;
        EnableGpuTiming(glDevice.GlContext);
    }

    /// <summary>
    /// Gets the GL rendering device.
    /// </summary>
    protected IGlRenderDevice GlDevice { get; }

    /// <summary>
    /// Gets the current framebuffer.
    /// </summary>
    protected GlFramebufferTarget? Framebuffer { get; private set; }

    /// <inheritdoc />
    protected override SKSurface CreateSurface(SKImageInfo info)
    {
        // Any previous framebuffer is released before a new one is made, so a resize never holds
        // two GPU framebuffers at once.
        Framebuffer?.Dispose();
        Framebuffer = GlDevice.CreateFramebuffer(info.Width, info.Height);
        // Creating a framebuffer changes GL state behind Skia's back; resetting the GrContext
        // makes Skia re-query that state instead of trusting its cached view.
        GlDevice.GrContext.ResetContext();

        return Framebuffer.CreateSurfaceView();
    }

    /// <inheritdoc />
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // The surface is released on the GL context's dispatcher, since its GPU objects belong
            // to that context.
            Dispatcher.InvokeChecked(() => {
                Surface?.Dispose();
                Surface = null;
            });
        }

        base.Dispose(disposing);

        if (disposing)
        {
            // The framebuffer goes only after the base dispose, so the surface that views it is
            // already gone.
            Framebuffer?.Dispose();
            Framebuffer = null;
        }
    }

    /// <inheritdoc />
    protected override void OnBeginRender()
    {
        // Other GL users may have changed state since the last frame, so Skia's cached GL state is
        // invalidated before drawing.
        GlDevice.GrContext.ResetContext();
        base.OnBeginRender();
    }

    /// <inheritdoc />
    protected override void OnEndRender(IEnumerable<Spatial.ExtentI> dirty, bool presentable)
    {
        base.OnEndRender(dirty, presentable);
        // Flushing after the base end-render lets all recorded Skia work reach the framebuffer
        // before it is read or presented.
        Framebuffer?.Flush();
    }
}
