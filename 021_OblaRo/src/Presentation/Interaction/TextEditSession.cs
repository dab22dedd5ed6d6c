using OblaRo.Graphics;
using OblaRo.Graphics.Interaction;
using OblaRo.Graphics.Text;
using OblaRo.Spatial;

namespace OblaRo.Presentation.Interaction;

/// <summary>
/// A text label being typed, either new or an existing one being edited.
/// </summary>
internal sealed class TextEditSession
{
    public required Id<Visual> VisualId { get; init; }

    public required Id<Visual> ParentId { get; init; }

    /// <summary>True for a label that is not in the composition yet.</summary>
    public bool IsNew { get; init; }

    public required TextFormat Format { get; init; }

    public Color Color { get; init; }

    public BlendMode Blend { get; init; }

    /// <summary>The label's top left, in the parent's local space.</summary>
    public Point Anchor { get; init; }

    public string Text { get; set; } = string.Empty;

    /// <summary>The popup the edit was started through, if any.</summary>
    public Id<Visual>? Portal { get; init; }

    public Id<InteractionSource>? Origin { get; init; }

    /// <summary>The stretch of the label's bounds over its measured text; 1 keeps the measured size.</summary>
    public Vector Scale { get; init; } = new(1f);
}
