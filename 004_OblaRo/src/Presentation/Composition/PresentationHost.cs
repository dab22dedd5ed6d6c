/*
 * Hosts a presentation composition in WPF. Each attached composition first goes through the
 * composer, which adds the pane inset and the current background visibility, before the base host
 * attaches it.
 */
namespace OblaRo.Presentation.Composition;

using Graphics.Composition;
using Drawing;
using Graphics.Interaction;
using Graphics.Media;
using Graphics.Rendering;
using Interaction;
using Media;
using Spatial;

/// <summary>
/// A presentation UI host.
/// </summary>
[ServiceRegistration(CreationPolicy.NonShared, typeof(IPresentationHost))]
public class PresentationHost : WpfCompositionHost, IPresentationHost
{
    public PresentationHost(IGlRenderDevice glDevice, IPresentationComposer composer, IPresentationInteractionController interaction,
        IPresentationBindingContext bindingContext)
        : base(glDevice, interaction, bindingContext)
    {
        this.Composer = composer;
        // The same interaction controller given to the base constructor is kept here so callers
        // can reach it through the public property.
        this.InteractionController = interaction;
    }

    public IPresentationComposer Composer { get; }
    public IPresentationInteractionController InteractionController { get; }
    /// <summary>
    /// Re-declared with new so the base host's render target is exposed publicly.
    /// </summary>
    public new IRenderTarget RenderTarget => base.RenderTarget;

    /// <summary>
    /// Whether the presentation background sits behind the composition.
    /// </summary>
    public bool ShowsPresentationBackground { get; set; }

    public override Composition Attach(Composition composition, AttachMode mode = AttachMode.Default)
    {
        return base.Attach(this.Composer.WithPaneInset(composition)
            .WithPresentationBackgroundVisibility(this.ShowsPresentationBackground), mode);
    }
}
