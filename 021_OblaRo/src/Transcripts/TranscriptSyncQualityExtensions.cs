namespace OblaRo.Transcripts;

public static class TranscriptSyncQualityExtensions
{
    /// <summary>
    /// The lowest line score (0 to 1) of each quality, the bands the sync status shows: Medium
    /// from 0.96, High from 0.98, and Low (like Unknown) from 0, so only a line with no score at
    /// all is not above it.
    /// </summary>
    public static float GetMinScore(this TranscriptSyncQuality quality) => quality switch
    {
        TranscriptSyncQuality.High => 0.98f,
        TranscriptSyncQuality.Medium => 0.96f,
        _ => 0f,
    };
}
