using OblaRo.Graphics.Composition;
using OblaRo.Threading;

namespace OblaRo.Graphics.Rendering;

/// <summary>
/// Draws frames into targets, on its dispatcher's thread.
/// </summary>
public interface IRenderer<TFrameContext> : IDispatcherProvider, IDisposable
    where TFrameContext : class, IFrameContext
{
    IRenderedFrame Render(IRenderFrame frame, IRenderTarget<TFrameContext> target, TFrameContext renderContext);
}
