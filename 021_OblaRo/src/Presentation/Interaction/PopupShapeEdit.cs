using OblaRo.Graphics;

namespace OblaRo.Presentation.Interaction;

/// <summary>
/// A drag of a callout popup that reshapes the callout's source region: the popup's edit is
/// carried onto the region by <see cref="PopupToRegion"/>.
/// </summary>
internal sealed record PopupShapeEdit(
    Matrix PopupToRegion,
    Id<Visual> RegionId,
    Id<Visual>? VeilId,
    Id<Visual>? SourceOverlayId,
    bool RequiresModifier);
