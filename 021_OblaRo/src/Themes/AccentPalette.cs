using OblaRo.Collections;
using OblaRo.Drawing;

namespace OblaRo.Themes;

/// <summary>The theme-aware accent swatch palettes offered by the accent pickers — one per theme family,
/// since a light-UI accent washes out on a dark canvas.</summary>
public static class AccentPalette
{
  /// <summary>The Onyx family's default accent.</summary>
  public static Color RavenPurple { get; } = new("#8833CC");

  /// <summary>
  /// Also the revised successor of the retired #3388CC, so the Onyx list and the retired map have
  /// to stay in step.
  /// </summary>
  public static Color RavenBlue { get; } = new("#2C75B0");

  /// <summary>
  /// Also the revised successor of the retired #CC8833 amber, kept in step with the retired map.
  /// </summary>
  public static Color RavenOrange { get; } = new("#996626");

  /// <summary>The Skyrocket family's default accent.</summary>
  public static Color SkyrocketPurple { get; } = new("#59429A");

  /// <summary>
  /// Second entry of the Skyrocket palette, after SkyrocketPurple.
  /// </summary>
  public static Color SkyrocketBlue { get; } = new("#2E548D");

  /// <summary>The Onyx family's accent palette, led by <see cref="RavenPurple"/>.</summary>
  public static IReadOnlyArray<Color> Onyx { get; } = ReadOnlyArray.ToReadOnly(
  [
    RavenPurple, // Raven violet, the Onyx default
    new("#8450D3"), // medium purple
    new("#5533CC"), // deep indigo
    new("#3333CC"), // deep blue
    new("#3366CC"), // blue
    RavenBlue, // sky blue (was #3388CC)
    new("#257A93"), // teal blue (was #33AACC)
    new("#1F7D7D"), // teal (was #33CCCC)
    new("#207F60"), // teal green (was #33CC99)
    new("#208141"), // teal (was #33CC66)
    new("#537C1F"), // green (was #88CC33)
    RavenOrange, // amber (was #CC8833)
    new("#B9512E"), // brown orange (was #CC5933)
    new("#CC3366"), // deep pink
    new("#C63194"), // magenta (was #CC3399)
    new("#BC2FBC"), // magenta (was #CC33CC)
    new("#9A5D86"), // dusty rose (was #9F608A)
    new("#99644A"), // dusty brown (was #9B654B)
    new("#597949"), // moss (was #5E804D)
    new("#627283") // slate violet (was #667788)
  ]);

  /// <summary>The highest relative luminance among the presets.</summary>
  public const double MaxPresetLuminance = 0.165;

  /// <summary>Accent-palette revision: saves older than this may hold a retired Onyx accent, which
  /// <see cref="Current"/> re-maps to its revised colour.</summary>
  public const int Revision = 1;

  /// <summary>The accent in effect for a theme: a save older than <see cref="Revision"/> that holds a
  /// retired Onyx accent resolves to its revised colour; Skyrocket themes and current saves keep
  /// theirs.</summary>
  public static Color Current(string themeId, Color accent, int savedRevision)
  {
    // A current save or a Skyrocket theme never passes through the retired map, so a Skyrocket
    // pick that happens to equal a retired Onyx value is kept as chosen.
    if (savedRevision >= Revision || IsSkyrocket(themeId)) return accent;
    // Only an exact match is re-mapped; any other colour, including one close to a retired value,
    // is returned unchanged.
    if (Retired.TryGetValue(accent, out var current)) return current;
    return accent;
  }

  /// <summary>
  /// A null theme id counts as not Skyrocket, so it falls to the Onyx rules and palette. The prefix
  /// match ignores case, so "SkyRocket-dark" is treated as Skyrocket.
  /// </summary>
  private static bool IsSkyrocket(string? themeId) =>
    themeId?.StartsWith("skyrocket", StringComparison.OrdinalIgnoreCase) ?? false;

  /// <summary>The retired Onyx accents mapped to their revised successors, for old saves — matched
  /// exactly, so a user's pick and every current swatch stay untouched.</summary>
  private static readonly Dictionary<Color, Color> Retired = new()
  {
    [new("#3388CC")] = new("#2C75B0"), // Raven blue
    [new("#33AACC")] = new("#257A93"), // teal blue
    [new("#33CCCC")] = new("#1F7D7D"), // teal
    [new("#33CC99")] = new("#207F60"), // teal green
    [new("#33CC66")] = new("#208141"), // teal
    [new("#88CC33")] = new("#537C1F"), // green
    [new("#CC8833")] = new("#996626"), // amber
    [new("#CC5933")] = new("#B9512E"), // brown orange
    [new("#CC3399")] = new("#C63194"), // magenta
    [new("#CC33CC")] = new("#BC2FBC"), // magenta
    [new("#9F608A")] = new("#9A5D86"), // dusty rose
    [new("#9B654B")] = new("#99644A"), // dusty brown
    [new("#5E804D")] = new("#597949"), // moss
    [new("#667788")] = new("#627283") // slate violet
  };

  /// <summary>The Skyrocket family's accent palette, led by <see cref="SkyrocketPurple"/> and
  /// <see cref="SkyrocketBlue"/>, then muted variations that read on its dark canvas.</summary>
  public static IReadOnlyArray<Color> Skyrocket { get; } = ReadOnlyArray.ToReadOnly(
  [
    SkyrocketPurple,       // grey purple
    SkyrocketBlue,  // twilight blue
    new("#3F6E9E"),       // lavender blue
    new("#2A7A7A"),       // teal
    new("#3C7A4A"),       // grass green
    new("#7A6A2E"),       // muted olive
    new("#9A4E2E"),       // burnt topaz
    new("#8E3A52"),       // red wine
    new("#7E3A8E"),       // dusty plum
    new("#5A5F6E")        // slate
  ]);

  /// <summary>
  /// Any id without the Skyrocket prefix, including an unknown one, gets the Onyx palette.
  /// </summary>
  public static IReadOnlyArray<Color> ForTheme(string themeId) =>
    IsSkyrocket(themeId) ? Skyrocket : Onyx;
}
