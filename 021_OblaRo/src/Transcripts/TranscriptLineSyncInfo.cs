using OblaRo.ViewModels.Designations;

namespace OblaRo.Transcripts;

/// <summary>
/// The video sync state of one transcript line: its video time range and media segment, whether it
/// is synced (with what score) or inaudible, whether it changed since the segment was last saved,
/// and the sync problems found on it. Each change makes a new instance.
/// </summary>
public sealed record TranscriptLineSyncInfo
{
    public TimeRange VideoTimeRange { get; init; }

    public int SegmentBarcodeId { get; init; }

    public bool IsSynced { get; init; }

    public float Score { get; init; }

    public bool IsInaudible { get; init; }

    public bool IsModified { get; init; }

    public IReadOnlyArray<ITranscriptSyncProblemViewModel> Problems { get; init; } = ReadOnlyArray<ITranscriptSyncProblemViewModel>.Empty;

    public bool HasProblems => Problems.Count > 0;

    public static TranscriptLineSyncInfo Synced(TimeRange videoTimeRange, int segmentBarcodeId, double score, bool isModified = false) =>
        new() { VideoTimeRange = videoTimeRange, SegmentBarcodeId = segmentBarcodeId, IsSynced = true, Score = (float)score, IsModified = isModified };

    /// <summary>
    /// The state an alignment gave the line; it differs from what is saved, so it counts as modified.
    /// </summary>
    public static TranscriptLineSyncInfo Synced(TranscribedLine line, bool checkForInaudible) =>
        Synced(line.VideoRange, line.SegmentBarcodeId, line.Score, true) with { IsInaudible = checkForInaudible && line.IsInaudible };

    public static TranscriptLineSyncInfo Unsynced(bool isModified) => Unsynced(TimeRange.Empty, 0, isModified);

    public static TranscriptLineSyncInfo Unsynced(TimeRange videoTimeRange, int segmentBarcodeId, bool isModified = false) =>
        new() { VideoTimeRange = videoTimeRange, SegmentBarcodeId = segmentBarcodeId, IsModified = isModified };

    public static TranscriptLineSyncInfo Unsynced(TranscribedLine line, bool checkForInaudible) =>
        Unsynced(line.VideoRange, line.SegmentBarcodeId, true) with { IsInaudible = checkForInaudible && line.IsInaudible };

    /// <summary>
    /// A null segment keeps the current one; an edit marks the line modified, other changes keep the flag.
    /// </summary>
    public TranscriptLineSyncInfo WithVideoTimeRange(TimeRange videoTimeRange, int? segmentBarcodeId = null, bool isEdited = false) =>
        this with { VideoTimeRange = videoTimeRange, SegmentBarcodeId = segmentBarcodeId ?? SegmentBarcodeId, IsModified = IsModified || isEdited };

    /// <summary>
    /// A null range keeps the current one.
    /// </summary>
    public TranscriptLineSyncInfo WithSegment(int segmentBarcodeId, TimeRange? videoTimeRange) =>
        WithVideoTimeRange(videoTimeRange ?? VideoTimeRange, segmentBarcodeId);

    public TranscriptLineSyncInfo WithProblems(IReadOnlyArray<ITranscriptSyncProblemViewModel> problems) => this with { Problems = problems };

    public TranscriptLineSyncInfo WithoutProblems() => this with { Problems = ReadOnlyArray<ITranscriptSyncProblemViewModel>.Empty };

    public TranscriptLineSyncInfo Unmodified() => this with { IsModified = false };
}
