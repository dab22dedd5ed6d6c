using OblaRo.Graphics.Media;

namespace OblaRo.Presentation.Media;

/// <summary>
///     The single binding context shared by the presentation, resolving its bindings through a registry of the
///     current media sessions.
/// </summary>
[ServiceRegistration(CreationPolicy.Singleton, new[] { typeof(IPresentationBindingContext) })]
public class PresentationBindingContext : BindingContext, IPresentationBindingContext
{
    /// <summary>Backs the context with a session registry over the given media session context.</summary>
    public PresentationBindingContext(IMediaSessionContext sessionContext) : base(new SessionRegistry(sessionContext))
    {
    }
}
