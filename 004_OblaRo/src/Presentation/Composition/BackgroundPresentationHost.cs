/*
 * Wraps each composition attached to a Skia composition host with the presentation composer's pane
 * inset and background visibility, then hands it to the base host. The clock and media seek
 * methods are reachable only through the IBackgroundPresentationHost interface.
 */
namespace OblaRo.Presentation.Composition;

using OblaRo.Graphics.Composition;
using OblaRo.Graphics.Interaction;
using OblaRo.Graphics.Media;
using OblaRo.Graphics.Rendering;
using OblaRo.Presentation.Interaction;
using OblaRo.Presentation.Media;

/// <summary>
/// A hidden background host that mirrors the presentation visual composition.
/// </summary>
[ServiceRegistration(CreationPolicy.Shared, typeof(IBackgroundPresentationHost))]
public class BackgroundPresentationHost : SkiaCompositionHost, IBackgroundPresentationHost
{
    public BackgroundPresentationHost(IPresentationComposer composer, IGlRenderDevice glDevice,
        IPresentationInteractionController interaction, IPresentationBindingContext bindingContext)
        : base(glDevice, interaction, bindingContext)
    {
        this.Composer = composer;
    }

    public IPresentationComposer Composer { get; }

    public bool ShowsPresentationBackground { get; set; }

    /// <summary>
    /// ShowsPresentationBackground is read at each Attach call and passed on as a value, so it
    /// should be set before attaching.
    /// </summary>
    public override Composition Attach(Composition composition, AttachMode mode = AttachMode.Default)
        => base.Attach(this.Composer.WithPaneInset(composition)
            .WithPresentationBackgroundVisibility(this.ShowsPresentationBackground), mode);

    /// <summary>
    /// These explicit implementations forward straight to the base host's seek methods.
    /// </summary>
    void IBackgroundPresentationHost.SeekClocks(TimeSpan position)
        => base.SeekClocks(position);

    int IBackgroundPresentationHost.SeekMedia(TimeSpan? position)
        => base.SeekMedia(position);
}
