/*
 * Carries read-only header details for a transcript and offers two constructors. One is for
 * deposition transcripts and takes the deponent's first and last names. The other is for
 * non-deposition transcripts identified by a name. Each constructor sets IsNonDepoTranscript to
 * match and leaves the other kind's name fields null, and lines per page and maximum line length
 * default to the values in Constants.
 */
namespace OblaRo.Models;

/// <summary>
/// Because this is a struct, default(TranscriptInfo) skips both constructors, so LinesPerPage and
/// MaxLineLength are 0 rather than the Constants defaults.
/// </summary>
public readonly struct TranscriptInfo
{
    public TranscriptInfo(
        string? deponentFirstName,
        string? deponentLastName,
        DateTime? date,
        int linesPerPage = Constants.TranscriptLinesPerPageDefault,
        int maxLineLength = Constants.TranscriptMaxLineLengthDefault,
        bool isModified = false)
    {
        DeponentFirstName = deponentFirstName;
        DeponentLastName = deponentLastName;
        Date = date;
        IsNonDepoTranscript = false;
        TranscriptName = null;
        LinesPerPage = linesPerPage;
        MaxLineLength = maxLineLength;
        IsModified = isModified;
    }

    public TranscriptInfo(
        string? nonDepoTranscriptName,
        DateTime? date,
        int linesPerPage = Constants.TranscriptLinesPerPageDefault,
        int maxLineLength = Constants.TranscriptMaxLineLengthDefault,
        bool isModified = false)
    {
        DeponentFirstName = null;
        DeponentLastName = null;
        Date = date;
        IsNonDepoTranscript = true;
        TranscriptName = nonDepoTranscriptName;
        LinesPerPage = linesPerPage;
        MaxLineLength = maxLineLength;
        IsModified = isModified;
    }

    public string? DeponentFirstName { get; }

    public string? DeponentLastName { get; }

    public string? TranscriptName { get; }

    public DateTime? Date { get; }

    public bool IsNonDepoTranscript { get; }

    public int LinesPerPage { get; }

    public int MaxLineLength { get; }

    public bool IsModified { get; }
}
