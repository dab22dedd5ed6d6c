namespace OblaRo.IO;

/// <summary>
/// The data fields of a text line.
/// </summary>
public class TextLineFields : List<string>
{
    public string Join(string separator) => string.Join(separator, this);

    /// <summary>
    /// Splits <paramref name="text"/> at the delimiters of <paramref name="file"/>, trimming each
    /// field.
    /// </summary>
    public static string[] Split(string text, TextFile file)
    {
        string[] delimiters = file is TaggedTextFile { Delimiter.Count: > 0 } tagged
            ? tagged.Delimiter.ToArray()
            : ["\t"];
        return text.Split(delimiters, StringSplitOptions.TrimEntries);
    }
}
