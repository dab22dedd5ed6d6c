using OblaRo.Graphics.Composition;
using OblaRo.Graphics.Rendering;
using OblaRo.Presentation.Interaction;

namespace OblaRo.Presentation.Composition
{
    /// <summary>
    /// Describes a host that renders presentation content.
    /// </summary>
    public interface IPresentationHost : IRenderLoopHost, ICompositionHost
    {
        /// <summary>
        /// Gets the composer used by the host.
        /// </summary>
        IPresentationComposer Composer { get; }

        /// <summary>
        /// Gets the render target of the host.
        /// </summary>
        IRenderTarget RenderTarget { get; }

        /// <summary>
        /// Gets the interaction controller of the host.
        /// </summary>
        IPresentationInteractionController InteractionController { get; }

        /// <summary>
        /// Gets or sets a value indicating whether the presentation background is shown.
        /// </summary>
        bool ShowsPresentationBackground { get; set; }
    }
}
