namespace OblaRo.IO.Import.Transcripts;

/// <summary>
/// One transcript line as a parse placed it: its page and line number, Q/A prefix, text and
/// video time.
/// </summary>
public class TranscriptParsedLine
{
    public int Page { get; set; }

    public int Line { get; set; }

    public string Prefix { get; set; } = string.Empty;

    public string Text { get; set; } = string.Empty;

    public TimeSpan? VideoTime { get; set; }

    /// <summary>
    /// The index of the source line it came from; -1 for a line the parse added.
    /// </summary>
    public int SourceIndex { get; set; } = -1;

    public override string ToString() => $"{{{Page}:{Line:D2} {Prefix} {Text}}}";
}
