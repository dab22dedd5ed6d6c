using OblaRo.Presentation.Interaction.HighlightSnap;
using OblaRo.Spatial;

namespace OblaRo.Presentation.Interaction;

/// <summary>
/// A drag of one end of a highlight that snaps to the words of its page. The other end stays on
/// <see cref="AnchorWord"/>.
/// </summary>
internal sealed record SnapEdit(
    SnappablePage Page,
    Extent PageLocal,
    Matrix PageToSurface,
    int Turn,
    int AnchorWord,
    Point HandleOrigin,
    Size CornerRadius,
    float GapClosing);
