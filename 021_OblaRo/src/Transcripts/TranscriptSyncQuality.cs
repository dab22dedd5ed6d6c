/*
 * Quality grades; Unknown is value 0 and the default, followed by Low, Medium and High.
 */
namespace OblaRo.Transcripts;

public enum TranscriptSyncQuality
{
    Unknown,
    Low,
    Medium,
    High
}
