using OblaRo.Graphics.Composition;
using OblaRo.Graphics.Interaction;
using OblaRo.Graphics.Media;
using OblaRo.Graphics.Rendering;

namespace OblaRo.Graphics.Composition;

/// <summary>
/// Renders a scene composition through Skia's GPU backend into offscreen textures.
/// </summary>
[ServiceRegistration(CreationPolicy.Shared, [typeof(ICompositionHost)])]
public class SkiaCompositionHost : CaptureCompositionHost<ISkiaFrameContext>
{
    /// <summary>
    /// Initializes a new instance of the <see cref="SkiaCompositionHost"/> class.
    /// </summary>
    /// <param name="glDevice">The shared GL render device.</param>
    /// <param name="interaction">Controls interactive playback state independently of preview presentation.</param>
    /// <param name="bindingContext">The binding context used to evaluate dynamic scene bindings.</param>
    public SkiaCompositionHost (
        IGlRenderDevice glDevice,
        IInteractionController interaction,
        IBindingContext bindingContext)
        : base (
            () => CreateCaptureTarget (glDevice),
            new SkiaRenderer (glDevice.GlContext.Dispatcher),
            interaction,
            bindingContext)
    {
    }

    /// <summary>
    /// Each capture target is created on demand through the factory passed to the base class, all
    /// sharing one GL device.
    /// </summary>
    internal static SkiaGlRenderTarget CreateCaptureTarget (IGlRenderDevice glDevice)
    {
        // Capture targets omit chrome so offscreen frames contain only scene content.
        return new SkiaGlRenderTarget (glDevice)
        {
            IsCapture = true,
            ExcludesChrome = true
        };
    }
}
