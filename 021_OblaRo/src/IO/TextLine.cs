using OblaRo.Collections;
using OblaRo.Threading;
using OblaRo.Utils;

namespace OblaRo.IO;

/// <summary>
/// One line of a text file, numbered from its position in the file.
/// </summary>
public class TextLine
{
    /// <summary>
    /// Reads every line of <paramref name="file"/>, in the encoding the file declares, or the default
    /// encoding when it declares none. Lines that do not parse are left out.
    /// </summary>
    public static IReadOnlyArray<TLine> LoadLines<TLine>(TextFile file, IExecutionStatus status)
        where TLine : TextLine, new()
    {
        status.ThrowIfCancellationRequested();

        var encoding = TextEncodingHelper.DetectTextFileEncoding(file.Path) ?? Globals.DefaultEncoding;
        var rawLines = File.ReadAllLines(file.Path, encoding);
        var lines = new List<TLine>(rawLines.Length);

        for (int index = 0; index < rawLines.Length; index++)
        {
            status.ThrowIfCancellationRequested();

            if (TryParse(rawLines[index], file, out TLine line))
            {
                line.Index = index;
                lines.Add(line);
            }

            status.SetPercentComplete(index + 1, rawLines.Length);
        }

        return lines.AsReadOnlyArray();
    }

    public static bool TryParse<TLine>(string text, TextFile file, out TLine parsed)
        where TLine : TextLine, new()
    {
        parsed = new TLine();
        return parsed.Parse(text ?? string.Empty, file);
    }

    /// <summary>
    /// Takes the line's text apart; false when the text is no valid line of this kind.
    /// </summary>
    protected virtual bool Parse(string text, TextFile file)
    {
        Clear();
        Text = text;
        return true;
    }

    public virtual void Clear()
    {
        Text = string.Empty;
    }

    public override string ToString() => Text;

    /// <summary>
    /// The zero-based position of the line in its file.
    /// </summary>
    public int Index { get; set; }

    /// <summary>
    /// The one-based line number, as an editor shows it.
    /// </summary>
    public int LineNumber => Index + 1;

    public string Text { get; set; } = string.Empty;

    public virtual bool IsEmpty => string.IsNullOrWhiteSpace(Text);
}
