using OblaRo.Drawing;
using OblaRo.Logging;

namespace OblaRo.Themes;

/// <summary>
///   Reads and writes an accent colour kept as a hex value in a small file.
/// </summary>
public static class ThemeAccentFile
{
  /// <summary>Parses the accent hex (a non-empty trimmed value) — null when absent or malformed, so a
  /// missing/garbled file degrades to the theme family's default swatch.</summary>
  public static Color? TryRead(string path)
  {
    // Only IO and access errors are caught. Any other exception still reaches the caller.
    try
    {
      if (!File.Exists(path)) return null;
      var text = File.ReadAllText(path).Trim();
      // A blank or whitespace-only file gives null without being parsed, the same result as a
      // missing file.
      return text.Length > 0 && Color.TryParse(text, out var color) ? color : null;
    }
    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
    {
      Log.Warning($"Cannot read the theme accent file '{path}': {ex.Message}", LogAspect.FileSystem,
        ex.ToString());
      return null;
    }
  }

  /// <summary>Writes the accent hex — deleting the file when the accent is unset, so the screen falls
  /// back to its theme family's default swatch.</summary>
  public static void Write(string path, Color? accent)
  {
    // A failed write is only logged. The previous file, or no file, stays in place, and the caller
    // is not told.
    try
    {
      if (accent is { } color)
      {
        // Creating the folder first lets the first save succeed on a clean profile. The path must
        // have a directory part here.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, color.Hex);
      }
      else if (File.Exists(path))
        File.Delete(path);
    }
    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
    {
      Log.Warning($"Cannot write the theme accent file '{path}': {ex.Message}", LogAspect.FileSystem,
        ex.ToString());
    }
  }
}
