using OblaRo.Graphics.Interaction;

namespace OblaRo.Presentation.Interaction;

/// <summary>
/// Metadata accompanying a visual-mode graphic-indicator hit-test match —
/// which visual the handle belongs to, whether it is a body or a vertex
/// drag, and (for vertex drags) which vertex slot was grabbed.
/// </summary>
public sealed record IndicatorHandleContext(Id<Graphics.Visual> VisualId, IndicatorDragKind Kind, int HandleIndex)
{
    /// <summary>
    /// True only for vertex drags; HandleIndex then names the grabbed vertex slot, and body drags
    /// ignore it.
    /// </summary>
    public bool IsVertex => Kind == IndicatorDragKind.Vertex;
}
