using OblaRo.Graphics;

namespace OblaRo.Presentation.Interaction;

/// <summary>
/// A committed edit of a visual that the composition does not show yet. A null field is not part
/// of the edit and matches anything.
/// </summary>
internal sealed record PendingCommit(
    Id<Visual> VisualId,
    Geometry? Geometry = null,
    Layout? Layout = null,
    Geometry? ClippingMask = null);
