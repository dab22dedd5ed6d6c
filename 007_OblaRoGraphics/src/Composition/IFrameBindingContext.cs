using OblaRo.Graphics.Media;

namespace OblaRo.Graphics.Composition;

/// <summary>
/// Resolves a frame's bindings to content, once each, and keeps what it resolved.
/// </summary>
public interface IFrameBindingContext : IFrameContextBase
{
    /// <summary>The state of every binding resolved this frame.</summary>
    IBindingSnapshot BindingSnapshot { get; }

    IReadOnlyList<BindingResolution> ResolveBindings(IReadOnlyList<BindingRequest> requests);
}
