/*
 * Records a run of line indices whose video start, transcript start and shared duration are known,
 * together with its segment barcode and whether it lies on a segment boundary. Both time ranges
 * are derived from that one duration.
 */
namespace OblaRo.Transcripts;

public class TranscriptSyncInfillRange
{
    public TranscriptSyncInfillRange(
        RangeI indexRange,
        int segmentBarcodeId,
        bool isBoundary,
        TimeSpan knownVideoBeginTime, 
        TimeSpan knownTranscriptBeginTime,
        TimeSpan knownDuration)
    {
        IndexRange = indexRange;
        KnownVideoBeginTime = knownVideoBeginTime;
        KnownTranscriptBeginTime = knownTranscriptBeginTime;
        KnownDuration = knownDuration;
        SegmentBarcodeId = segmentBarcodeId;
        IsSegmentBoundary = isBoundary;
    }

    public RangeI IndexRange { get; }
    public TimeSpan KnownVideoBeginTime { get; }
    public TimeSpan KnownTranscriptBeginTime { get; }
    public TimeSpan KnownDuration { get; }
    public TimeRange KnownVideoTimeRange => new (KnownVideoBeginTime, KnownVideoBeginTime + KnownDuration);
    public TimeRange KnownTranscriptTimeRange => new (KnownTranscriptBeginTime, KnownTranscriptBeginTime + KnownDuration);
    /// <summary>
    /// Transcript start minus video start, e.g. 00:10:05 against 00:00:05 gives 00:10:00.
    /// </summary>
    public TimeSpan SegmentTimeOffset => KnownTranscriptBeginTime - KnownVideoBeginTime;
    public int SegmentBarcodeId { get; }
    public bool IsSegmentBoundary { get; }
}
