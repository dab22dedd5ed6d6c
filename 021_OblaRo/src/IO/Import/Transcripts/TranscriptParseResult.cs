namespace OblaRo.IO.Import.Transcripts;

/// <summary>
/// One interpreter's reading of a source document.
/// </summary>
public class TranscriptParseResult
{
    public string InterpreterName { get; set; } = string.Empty;

    public List<TranscriptParsedLine> Lines { get; set; } = new();

    public int LinesPerPage { get; set; }

    /// <summary>
    /// The source carried no page and line numbers; they were made up by a reflow.
    /// </summary>
    public bool StructureIsFabricated { get; set; }

    /// <summary>
    /// What a fabricated structure was reflowed from, so it can be reflowed again at another page
    /// size.
    /// </summary>
    public IReadOnlyList<TranscriptReflowInput>? ReflowInputs { get; set; }

    public List<string> Diagnostics { get; } = new();

    public TranscriptParseScore Score { get; set; } = new();
}
