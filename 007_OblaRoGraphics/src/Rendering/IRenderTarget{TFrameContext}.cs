using OblaRo.Graphics.Composition;
using OblaRo.Graphics.Media;

namespace OblaRo.Graphics.Rendering;

/// <summary>
/// A render target that opens a frame context of its own kind for each frame.
/// </summary>
public interface IRenderTarget<TFrameContext> : IRenderTarget
    where TFrameContext : class, IFrameContext
{
    TFrameContext BeginFrame(FrameRenderInfo renderInfo, IBindingContext bindingContext);
}
