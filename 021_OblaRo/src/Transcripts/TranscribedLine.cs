/*
 * Represents one transcript line after alignment with audio: its words, a score, the segment
 * barcode it belongs to, and equal-length time ranges on the transcript clock and the video clock.
 * Instances come only through the factory methods. These fix the synced and inaudible flags, and
 * give unsynced and inaudible lines zero duration and zero score. The static helpers derive a
 * line's duration, transcript range and score from its words, so a caller can compute them before
 * calling CreateSynced.
 */
using OblaRo.Extensions;
using OblaRo.ViewModels.Designations;

namespace OblaRo.Transcripts;

public class TranscribedLine
{
    /// <summary>
    /// Both ranges are built from the same lineDuration, so a line's transcript and video spans
    /// always have equal length and differ only in their start times.
    /// </summary>
    private TranscribedLine(
        ITranscriptLineViewModel transcriptLine, 
        int segmentBarcodeId, 
        TimeSpan transcriptRangeBegin,
        TimeSpan videoRangeBegin,
        TimeSpan lineDuration,
        IReadOnlyList<TranscribedWord> words, 
        float score,
        bool isSynched, 
        bool isInaudible)
    {
        TranscriptLine = transcriptLine;
        Words = words;
        TranscriptRange = new TimeRange(transcriptRangeBegin, transcriptRangeBegin + lineDuration);
        VideoRange = new TimeRange(videoRangeBegin, videoRangeBegin + lineDuration);
        Score = score;
        SegmentBarcodeId = segmentBarcodeId;
        IsSynced = isSynched;
        IsInaudible = isInaudible;
    }

    /// <summary>
    /// Takes the duration from the words' own timings through GetDuration; the other overload is
    /// for callers that already know the duration.
    /// </summary>
    public static TranscribedLine CreateSynced(
        ITranscriptLineViewModel transcriptLine,
        int segmentBarcodeId,
        TimeSpan transcriptRangeBegin,
        TimeSpan videoRangeBegin,
        IReadOnlyList<TranscribedWord> words, 
        float score) =>
        new(transcriptLine, segmentBarcodeId, transcriptRangeBegin, videoRangeBegin, GetDuration(words), words, score, true, false);

    public static TranscribedLine CreateSynced(
        ITranscriptLineViewModel transcriptLine, 
        int segmentBarcodeId, 
        TimeSpan transcriptRangeBegin,
        TimeSpan videoRangeBegin,
        TimeSpan duration,
        IReadOnlyList<TranscribedWord> words, 
        float score) =>
        new(transcriptLine, segmentBarcodeId, transcriptRangeBegin, videoRangeBegin, duration, words, score, true, false);

    /// <summary>
    /// Unsynced lines keep their words but get zero-length ranges and a score of zero.
    /// </summary>
    public static TranscribedLine CreateUnsynced(
        ITranscriptLineViewModel transcriptLine, 
        int segmentBarcodeId,
        TimeSpan transcriptRangeBegin,
        TimeSpan videoRangeBegin,
        IReadOnlyList<TranscribedWord> words) =>
        new(transcriptLine, segmentBarcodeId, transcriptRangeBegin, videoRangeBegin, TimeSpan.Zero, words, 0f, false, false);

    /// <summary>
    /// Inaudible lines carry no words; TryFindMatch and GetWindowText can leave them out through
    /// IsInaudible.
    /// </summary>
    public static TranscribedLine CreateInaudible(
        ITranscriptLineViewModel transcriptLine, 
        int segmentBarcodeId,
        TimeSpan transcriptRangeBegin,
        TimeSpan videoRangeBegin) =>
        new(transcriptLine, segmentBarcodeId, transcriptRangeBegin, videoRangeBegin, TimeSpan.Zero, [], 0f, false, true);

    /// <summary>
    /// Spans from the earliest positive word begin to the latest positive word end; words without a
    /// transcript range, and times at or below zero, are ignored. E.g. begins 0, 2.0 s and 3.5 s
    /// with ends 2.4 s and 4.1 s give 4.1 − 2.0 = 2.1 s. When nothing is left, both ends default to
    /// zero and the result is zero.
    /// </summary>
    public static TimeSpan GetDuration(IReadOnlyList<TranscribedWord> words)
    {
        var earliest = words
            .Select(w => w.TranscriptTimeRange?.Begin)
            .WhereHasValue()
            .Where(t => t > TimeSpan.Zero)
            .DefaultIfEmpty()
            .Min();

        var latest = words
            .Select(w => w.TranscriptTimeRange?.End)
            .WhereHasValue()
            .Where(t => t > TimeSpan.Zero)
            .DefaultIfEmpty()
            .Max();

        if (earliest <= TimeSpan.Zero || latest < earliest)
            return TimeSpan.Zero;

        return latest - earliest;
    }

    /// <summary>
    /// Applies the same earliest and latest rule as GetDuration but returns the span shifted by
    /// audioOffset, or TimeRange.Empty when no positive timing exists or the end precedes the
    /// begin.
    /// </summary>
    public static TimeRange GetTranscriptTimeRange(IReadOnlyList<TranscribedWord> words, TimeSpan audioOffset)
    {
        var earliest = words
            .Select(w => w.TranscriptTimeRange?.Begin)
            .WhereHasValue()
            .Where(t => t > TimeSpan.Zero)
            .DefaultIfEmpty()
            .Min();

        var latest = words
            .Select(w => w.TranscriptTimeRange?.End)
            .WhereHasValue()
            .Where(t => t > TimeSpan.Zero)
            .DefaultIfEmpty()
            .Max();

        if (earliest <= TimeSpan.Zero || latest < earliest)
            return TimeRange.Empty;

        return new TimeRange(earliest + audioOffset, latest + audioOffset);
    }

    /// <summary>
    /// Delegates to TranscribedLineScorer with default options, so the result lies between 0 and 1.
    /// </summary>
    public static float GetScore(IReadOnlyList<TranscribedWord> words, float? priorLineScore, ILexicon lexicon) 
        => (float)TranscribedLineScorer.Score(words, priorLineScore, lexicon);

    public IReadOnlyList<TranscribedWord> Words { get; }
    public ITranscriptLineViewModel TranscriptLine { get; }
    public PageLine PageLine => TranscriptLine.Item.PageLine;
    public TimeRange TranscriptRange { get; }
    public TimeRange VideoRange { get; }
    /// <summary>
    /// Transcript begin minus video begin, that is, how far the transcript clock leads the video
    /// clock for this line.
    /// </summary>
    public TimeSpan SegmentBeginOffset => TranscriptRange.Begin - VideoRange.Begin;
    public int SegmentBarcodeId { get; }
    public float Score { get; }
    public bool IsSynced { get; }
    public bool IsInaudible { get; }
}
