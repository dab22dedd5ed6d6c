namespace OblaRo.Transcripts.Gentle;

/// <summary>
/// One completed decode chunk persisted by <see cref="MultithreadedTranscriber"/> so a pausable run
/// restores it instead of re-decoding. <see cref="Words"/> are the chunk's decoded (unshifted)
/// words, in seconds; the transcriber re-applies the start-offset shift and overlap-trim on restore.
/// </summary>
public sealed class SyncChunkCheckpoint
{
    /// <summary>
    /// Restored chunks keep this offset, which positions their words when restored.
    /// </summary>
    public double Start { get; init; }
    public List<TranscribedWord> Words { get; init; } = new();
    public bool Skipped { get; init; }
}
