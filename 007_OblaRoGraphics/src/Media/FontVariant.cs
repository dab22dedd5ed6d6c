namespace OblaRo.Media;

/// <summary>
/// A face of a font family: one weight, combined with <see cref="Italic"/> for italic faces.
/// Normal is 0, so a weight combined with Normal stays that weight.
/// </summary>
[Flags]
public enum FontVariant
{
    Normal = 0,
    Regular = Normal,
    Thin = 1 << 0,
    ExtraLight = 1 << 1,
    Light = 1 << 2,
    Medium = 1 << 3,
    SemiBold = 1 << 4,
    Bold = 1 << 5,
    ExtraBold = 1 << 6,
    Black = 1 << 7,
    ExtraBlack = 1 << 8,
    Italic = 1 << 9,
    BoldItalic = Bold | Italic,
    /// <summary>No face chosen.</summary>
    Unknown = 1 << 10,
}
