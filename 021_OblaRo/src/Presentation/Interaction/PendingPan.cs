using OblaRo.Graphics;

namespace OblaRo.Presentation.Interaction;

/// <summary>
/// A committed page pan that the composition does not show yet; the preview keeps showing
/// <see cref="Fit"/> and <see cref="Mask"/> until it does, or until something else replaces them.
/// </summary>
internal sealed record PendingPan(
    Id<Visual> Target,
    Layout.Fit Fit,
    Geometry Mask,
    Layout.Fit OriginalFit,
    Geometry OriginalMask);
