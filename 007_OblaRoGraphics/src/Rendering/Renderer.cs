using OblaRo.Graphics.Composition;
using OblaRo.Threading;

namespace OblaRo.Graphics.Rendering;

/// <summary>
/// Base class for a dispatcher-bound composition graphics renderer.
/// </summary>
/// <typeparam name="TFrameContext">The type of frame context information supplied to the renderer during rendering.</typeparam>
public abstract class Renderer<TFrameContext> : Disposable, IRenderer<TFrameContext>, IDispatcherProvider
    where TFrameContext : class, IFrameContext
{
    /// <summary>
    /// Set only in the constructor, so the renderer stays bound to one dispatcher for its whole
    /// lifetime.
    /// </summary>
    public IDispatcher Dispatcher { get; }

    protected Renderer(IDispatcher dispatcher)
    {
        Dispatcher = dispatcher;
    }

    /// <inheritdoc/>
    public abstract IRenderedFrame Render(IRenderFrame frame, IRenderTarget<TFrameContext> target, TFrameContext renderContext);
}
