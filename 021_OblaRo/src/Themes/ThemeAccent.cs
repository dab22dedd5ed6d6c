using OblaRo.Drawing;

namespace OblaRo.Themes;

/// <summary>
///   A theme selection together with its accent colour.
/// </summary>
public readonly record struct ThemeAccent(string ThemeId, Color Color);
