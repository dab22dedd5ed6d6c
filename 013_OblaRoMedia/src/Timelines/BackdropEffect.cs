namespace OblaRo.Media.Timelines;

/// <summary>How a composition's backdrop transforms what is behind it.</summary>
/// <param name="Kind">The backdrop transformation.</param>
/// <param name="Strength">Overall intensity of the effect.</param>
/// <param name="TintArgb">ARGB tint, packed as AARRGGBB.</param>
/// <param name="Invert">Invert the figure before applying the kind.</param>
/// <param name="ParentMaskPath">Path of an ancestor whose masks clip the effect.</param>
public sealed record BackdropEffect(
    BackdropKind Kind,
    float Strength,
    uint TintArgb = 0,
    bool Invert = false,
    string? ParentMaskPath = null);
