/*
 * Converts an OblaRo text weight and an italic flag into one font variant by mapping the weight
 * and OR-ing the style variant onto it.
 */
using OblaRo.Media;

namespace OblaRo.Graphics.Text;

public static class TextFormatExtensions
{
   /// <summary>
   /// Maps an OblaRo text weight and italic flag to a system font variant.
   /// </summary>
   public static FontVariant ToFontVariant(this TextWeight source, bool isItalic = false)
   {
      FontVariant variant = isItalic
         ? FontVariant.Italic
         : FontVariant.Normal;

      // Weights outside the listed cases fall back to Normal instead of throwing.
      FontVariant weightVariant = source switch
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
         _ => FontVariant.Normal
      };

      // For example, Bold with isItalic true yields Bold | Italic, while with isItalic false the
      // weight is OR-ed with Normal.
      return weightVariant | variant;
   }
}
