using System;
using System.Collections.Generic;

namespace OblaRo.Transcripts.Gentle;

public enum SyncCheckpointStage
{
    /// <summary>
    /// Transcribe runs before Realign; each stage checkpoints its own words.
    /// </summary>
    Transcribe,
    Realign,
}

/// <summary>
/// Durable storage for one designation sync job's progress. Keyed by a fingerprint of the
/// inputs that decide the output.
/// </summary>
public interface ISyncCheckpointStore
{
    string FolderPath { get; }
    /// <summary>
    /// A changed fingerprint means the inputs changed, so earlier checkpoints do not apply.
    /// </summary>
    string Fingerprint { get; }
    string AudioPath { get; }
    string FstFolderPath { get; }
    bool IsAudioSaved { get; }

    /// <summary>
    /// Sets IsAudioSaved so a resumed run can skip re-extracting audio.
    /// </summary>
    void MarkAudioSaved();

    void SetAlignerSettings(string serializedSettings);

    /// <summary>
    /// Records when the run pauses: the pause percentage, the machine it happened on, and when.
    /// </summary>
    void SetPauseInfo(float percentComplete, string machineName, DateTime pausedOnUtc);
    bool TryGetHclgPath(out string hclgPath);

    /// <summary>
    /// Records the transcription-model graph path so a resumed job decodes with the graph
    /// it started with.
    /// </summary>
    void SetHclgPath(string hclgPath);
    /// <summary>
    /// Returns false when the stage has not been written yet.
    /// </summary>
    bool TryReadStageWords(SyncCheckpointStage stage, out List<TranscribedWord> words, out double durationSeconds);
    void WriteStageWords(SyncCheckpointStage stage, IReadOnlyList<TranscribedWord> words, double durationSeconds);
    ISyncChunkCheckpoints GetChunkCheckpoints(SyncCheckpointStage stage);

    /// <summary>
    /// Marks the job finished once all stages are written.
    /// </summary>
    void Complete();
}

public interface ISyncChunkCheckpoints
{
    /// <summary>
    /// identity must match the one written, so a chunk from different input is rejected.
    /// </summary>
    bool TryRead(int index, string identity, out SyncChunkCheckpoint checkpoint);
    void Write(int index, string identity, SyncChunkCheckpoint checkpoint);
}
