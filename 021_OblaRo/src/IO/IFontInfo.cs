using OblaRo.Media;

namespace OblaRo.IO;

/// <summary>
/// A font file: the family and variant it holds.
/// </summary>
public interface IFontInfo
{
    FontFamily Family { get; }

    FontVariant Variant { get; }

    string Path { get; }
}
