using OblaRo.Drawing;

namespace OblaRo.Themes;

/// <summary>
///   Derives a built-in theme's accent resource ramp from a single chosen colour, keyed by the
///   theme dictionary's canonical string resource names ("OblaRo.Color.Accent",
///   "OblaRo.Color.Accent.Alpha80", …).
/// </summary>
public static class AccentRamp
{
  /// <summary>
  /// Must stay equal to the first entry of Keys and the base entry of Derive.
  /// </summary>
  public const string AccentKey = "OblaRo.Color.Accent";
  /// <summary>
  /// Not part of Keys, so Derive never supplies a value for this key.
  /// </summary>
  public const string ForegroundKey = "OblaRo.Color.Accent.Foreground";

  /// <summary>The keys <see cref="Derive"/> supplies.</summary>
  public static IReadOnlyList<string> Keys { get; } = ["OblaRo.Color.Accent",
        "OblaRo.Color.Accent.Alpha33", "OblaRo.Color.Accent.Alpha55", "OblaRo.Color.Accent.Alpha66",
        "OblaRo.Color.Accent.Alpha80", "OblaRo.Color.Accent.Alpha99", "OblaRo.Color.Accent.AlphaAA",
        "OblaRo.Color.Accent.AlphaBB", "OblaRo.Color.Accent.AlphaCC", "OblaRo.Color.Accent.Less1",
        "OblaRo.Color.Accent.Less2", "OblaRo.Color.Accent.Less3", "OblaRo.Color.Accent.More1",
        "OblaRo.Color.Accent.More2", "OblaRo.Color.Accent.More3"];

  /// <summary>The accent ramp for an accent: the Alpha* entries are the opaque accent with the alpha
  /// byte their name gives; the Less/More entries lean toward black (shades) or white (tints).</summary>
  public static IReadOnlyDictionary<string, Color> Derive(Color accent)
  {
    // The accent is forced opaque first, so a translucent input cannot stack its own alpha under
    // the Alpha* entries. Every other entry is then derived from this opaque colour.
    var c = Colors.SetAlpha(accent, 255);
    // The entries must match Keys one for one. A key added to only one of the two lists leaves a
    // resource either unsupplied or undeclared.
    var ramp = new Dictionary<string, Color>(Keys.Count)
    {
      ["OblaRo.Color.Accent"] = c,
      ["OblaRo.Color.Accent.Alpha33"] = Colors.SetAlpha(c, 51),
      ["OblaRo.Color.Accent.Alpha55"] = Colors.SetAlpha(c, 85),
      ["OblaRo.Color.Accent.Alpha66"] = Colors.SetAlpha(c, 102),
      ["OblaRo.Color.Accent.Alpha80"] = Colors.SetAlpha(c, 128),
      ["OblaRo.Color.Accent.Alpha99"] = Colors.SetAlpha(c, 153),
      ["OblaRo.Color.Accent.AlphaAA"] = Colors.SetAlpha(c, 170),
      ["OblaRo.Color.Accent.AlphaBB"] = Colors.SetAlpha(c, 187),
      ["OblaRo.Color.Accent.AlphaCC"] = Colors.SetAlpha(c, 204),
      ["OblaRo.Color.Accent.Less1"] = Colors.Blend(c, Colors.Black, 0.1f),
      ["OblaRo.Color.Accent.Less2"] = Colors.Blend(c, Colors.Black, 0.2f),
      ["OblaRo.Color.Accent.Less3"] = Colors.Blend(c, Colors.Black, 0.3f),
      ["OblaRo.Color.Accent.More1"] = Colors.Blend(c, Colors.White, 0.1f),
      ["OblaRo.Color.Accent.More2"] = Colors.Blend(c, Colors.White, 0.2f),
      ["OblaRo.Color.Accent.More3"] = Colors.Blend(c, Colors.White, 0.3f)
    };
    // Example of the Alpha names: Alpha80 is 0x80 = 128 and AlphaCC is 0xCC = 204, which are the
    // bytes set above. Less1 blends 10% toward black.
    return ramp;
  }

  /// <summary>True when white contrasts at least as well as black with the accent, by the WCAG
  /// contrast ratio.</summary>
  public static bool PrefersLightForeground(Color accent) =>
    Colors.GetContrastRatio(accent, Colors.White) >= Colors.GetContrastRatio(accent, Colors.Black);
}
