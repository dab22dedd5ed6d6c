/*
 * Kinds a transcript source line can have: a text line or a page break.
 */
namespace OblaRo.IO.Import.Transcripts;

public enum TranscriptSourceLineKind
{
    Text,
    PageBreak,
}
