/*
 * Pairs a font family and variant with the path of its font file.
 */
using OblaRo.Media;

namespace OblaRo.IO;

public sealed record FontInfo(FontFamily Family, FontVariant Variant, string Path) : IFontInfo;
