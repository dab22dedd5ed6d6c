/*
 * Turns a filename format value into a lowercase extension with a leading dot.
 */
namespace OblaRo.IO;

public static class FileTypeExtensions
{
  public static string ToFileExtension(this FilenameFormat f)
  {
    return '.' + f.ToString().ToLower();
  }
}
