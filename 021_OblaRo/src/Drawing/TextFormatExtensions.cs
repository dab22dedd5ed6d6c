/*
 * Converts a text weight plus an italic flag into one combined font variant value.
 */
using OblaRo.Spatial;
using OblaRo.Drawing;
using OblaRo.Media;

namespace OblaRo.Drawing
{
  public static class TextFormatExtensions
  {
    public static FontVariant ToFontVariant(this TextWeight source, bool isItalic = false)
    {
      var italicBit = isItalic ? FontVariant.Italic : FontVariant.Normal;
      // Listed weights map one to one; any other value falls back to Normal. Example: Bold with
      // isItalic true returns FontVariant.Bold | FontVariant.Italic.
      var weightBit = source switch
      {
        TextWeight.Thin => FontVariant.Thin,
        TextWeight.ExtraLight => FontVariant.ExtraLight,
        TextWeight.Light => FontVariant.Light,
        TextWeight.Normal => FontVariant.Normal,
        TextWeight.Medium => FontVariant.Medium,
        TextWeight.SemiBold => FontVariant.SemiBold,
        TextWeight.Bold => FontVariant.Bold,
        TextWeight.ExtraBold => FontVariant.ExtraBold,
        TextWeight.Black => FontVariant.Black,
        TextWeight.ExtraBlack => FontVariant.ExtraBlack,
        _ => FontVariant.Normal,
      };
      return weightBit | italicBit;
    }
  }
}
