using OblaRo.Graphics;
using OblaRo.Graphics.Composition;

namespace OblaRo.Presentation.Interaction;

/// <summary>
/// The composition a visual was detached from, the composition it was attached to, and
/// the visual itself.
/// </summary>
internal sealed record PlacementCommit(
    Composition Detached,
    Composition Attached,
    Visual Visual);
