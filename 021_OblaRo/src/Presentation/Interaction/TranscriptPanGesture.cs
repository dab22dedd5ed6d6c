using OblaRo.Graphics;
using OblaRo.Spatial;

namespace OblaRo.Presentation.Interaction;

using Composition = OblaRo.Graphics.Composition.Composition;

/// <summary>
/// A drag over a manually scrolled transcript that scrolls its text by whole and partial lines.
/// </summary>
internal sealed class TranscriptPanGesture
{
    public required Id<Visual> Target { get; init; }

    /// <summary>The height of one text line on the surface.</summary>
    public required float SurfaceLineHeight { get; init; }

    public Point LastPosition { get; set; }

    /// <summary>The composition before the first scroll of the drag, for the commit's undo.</summary>
    public Composition? Origin { get; set; }

    /// <summary>The last composition the drag attached.</summary>
    public Composition? Attached { get; set; }
}
