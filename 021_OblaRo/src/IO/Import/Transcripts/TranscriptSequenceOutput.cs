namespace OblaRo.IO.Import.Transcripts;

/// <summary>
/// The result of sequencing candidates into numbered lines.
/// </summary>
public class TranscriptSequenceOutput
{
    public int LinesPerPage { get; set; }

    /// <summary>
    /// ContinuationCount and DiscardedCount feed the interpreters' diagnostic lines.
    /// </summary>
    public int ContinuationCount { get; set; }

    public int DiscardedCount { get; set; }

    public int RenumberedPageCount { get; set; }

    /// <summary>
    /// The list cannot be replaced, only filled in place.
    /// </summary>
    public List<TranscriptParsedLine> Lines { get; } = new();
}
