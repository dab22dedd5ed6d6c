using OblaRo.Graphics;
using OblaRo.Graphics.Composition;

namespace OblaRo.Presentation.Interaction;

using Composition = OblaRo.Graphics.Composition.Composition;

/// <summary>
/// The composition a visual was detached from, the composition it was attached to, and
/// the visual itself.
/// </summary>
internal sealed record PlacementCommit(
    Composition Detached,
    Composition Attached,
    Visual Visual);
