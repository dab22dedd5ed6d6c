using System.Collections.Concurrent;
using OblaRo.Graphics.Media;
using OblaRo.Graphics.Rendering;

namespace OblaRo.Graphics.Composition;

/// <summary>Shared API of every frame-context implementation.</summary>
public interface IFrameContextBase
{
    /// <summary>Bindings that were successfully resolved this frame.</summary>
    IReadOnlyList<BindingResolution> ResolvedBindings { get; }

    /// <summary>Dimensions of the current render target.</summary>
    FrameRenderInfo RenderInfo { get; }

    /// <summary>Looks up the resolution for a visual and resource kind.</summary>
    BindingResolution? FindResolution(Id<Visual> visualId, ResourceKind kind)
    {
        // A linear scan where the first match wins if several resolutions share a visual and kind.
        // With no match, the result is null.
        foreach (BindingResolution resolution in ResolvedBindings)
        {
            if (resolution.Kind == kind && resolution.Request.VisualId == visualId)
            {
                return resolution;
            }
        }

        return null;
    }
}
