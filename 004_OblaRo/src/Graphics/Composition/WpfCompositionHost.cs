using OblaRo;
using OblaRo.Graphics.Composition;

namespace OblaRo.Graphics.Composition;

/// <summary>
/// WPF render-loop host. Owns the OpenGL-backed render target and
/// the Skia frame renderer. All input and animation decisions stay in the
/// platform-independent <see cref="RenderLoopHost"/>/interaction layer; this
/// class only chooses the WPF rendering primitives.
/// </summary>
public class WpfCompositionHost : RenderLoopHost<ISkiaFrameContext>
{
    public WpfCompositionHost(
        Rendering.IGlRenderDevice glDevice,
        Interaction.IInteractionController interaction,
        Media.IBindingContext bindingContext)
        : this(new Rendering.SkiaRenderer(glDevice.GlContext.Dispatcher), CreateRenderTarget(glDevice), interaction, bindingContext)
    {
        // This is set only by this constructor. Through the protected one it stays null and no
        // capture target is made.
        _glDevice = glDevice;
    }

    private readonly Rendering.IGlRenderDevice? _glDevice;

    /// <summary>
    /// Returns a capture target that leaves out chrome, or null when there is no GL device.
    /// </summary>
    protected override Rendering.IRenderTarget<ISkiaFrameContext>? CreateChromeFreeCaptureTarget()
        => _glDevice is null ? null : new Rendering.SkiaGlRenderTarget(_glDevice)
        { IsCapture = true, ExcludesChrome = true };

    private static Rendering.IRenderTarget<ISkiaFrameContext> CreateRenderTarget(Rendering.IGlRenderDevice glDevice)
        => new Rendering.WpfGlRenderTarget(glDevice);
    
    protected WpfCompositionHost(
        Rendering.IRenderer<ISkiaFrameContext> renderer,
        Rendering.IRenderTarget<ISkiaFrameContext> target,
        Interaction.IInteractionController interaction,
        Media.IBindingContext bindingContext)
        : base(target, renderer, interaction, bindingContext) { }
}
