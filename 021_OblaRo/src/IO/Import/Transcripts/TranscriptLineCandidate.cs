namespace OblaRo.IO.Import.Transcripts;

/// <summary>
/// One observed line, before sequencing. An interpreter reads the document's own markers;
/// the sequencer turns the candidates into pages and lines.
/// </summary>
public class TranscriptLineCandidate
{
    /// <summary>
    /// A page break candidate carries only its source index.
    /// </summary>
    public bool IsPageBreak { get; set; }

    /// <summary>
    /// The page number printed together with the line number at the start of a line.
    /// </summary>
    public int? ExplicitPage { get; set; }

    public int? LineNumber { get; set; }

    /// <summary>Was this line's number only loosely on the line-number column?</summary>
    public bool LineNumberIsLooselyAligned { get; set; }

    /// <summary>A page number found on a line of its own or in a running header.</summary>
    public int? PageHeaderNumber { get; set; }

    /// <summary>
    /// A line that is nothing but a number which could not be taken as a line number here; the
    /// sequencer decides what it is.
    /// </summary>
    public int? BareNumber { get; set; }

    /// <summary>
    /// The whole trimmed source line, number prefix included; set only for lines read with a
    /// numbered prefix.
    /// </summary>
    public string UnnumberedText { get; set; } = string.Empty;

    public string Prefix { get; set; } = string.Empty;

    public string Text { get; set; } = string.Empty;

    public TimeSpan? VideoTime { get; set; }

    /// <summary>
    /// -1 means no source index was set.
    /// </summary>
    public int SourceIndex { get; set; } = -1;

    /// <summary>
    /// A page break is shown before any page header. A missing page prints empty, as "{:12 text}".
    /// </summary>
    public override string ToString() => IsPageBreak
        ? "{PageBreak}"
        : PageHeaderNumber is not null
            ? $"{{Page header {PageHeaderNumber}}}"
            : $"{{{ExplicitPage}:{LineNumber} {Text}}}";
}
