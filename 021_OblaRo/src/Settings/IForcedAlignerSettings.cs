/*
 * Read-only view of the forced-alignment tuning values: every member is a getter, so code holding
 * this interface can read the values but not change them. A sync job exposes one instance through
 * its Settings property, and the sync service takes one each time a deposition is added to the
 * sync queue, so each queued job carries its own set of values.
 */
namespace OblaRo.Settings;

public interface IForcedAlignerSettings : ISerializable
{
    float ResourceUtilizationPercent { get; }
    /// <summary>
    /// The begin search and the end search are each described by three members: an enable flag, a
    /// duration and a line count.
    /// </summary>
    bool IsTranscriptionSearchBeginEnabled { get; }
    TimeSpan TranscriptionSearchBeginDuration { get; }
    int TranscriptionSearchBeginLineCount { get; }
    bool IsTranscriptionSearchEndEnabled { get; }
    TimeSpan TranscriptionSearchEndDuration { get; }
    int TranscriptionSearchEndLineCount { get; }
    bool IsLoggingEnabled { get; }
    bool LogGentle { get; }
    bool LogKaldi { get; }
    int MfccCount { get; }
    int SpliceLeftRight { get; }
    int IvectorPeriod { get; }
    int GselectCount { get; }
    int SearchBeamWidth { get; }
    int LatticeRetentionBeamWidth { get; }
    int MaxActivePathCount { get; }
    bool IsPruningEnabled { get; }
    float PruneBelowScore { get; }
    int PruneBelowSynchedWordCount { get; }
    int PruneMinLineCount { get; }
    int AudioSampleRate { get; }
    TimeSpan TranscriptLineBeginPadding { get; }
    int MaxParentheticalLineCount { get; }
    int MaxSwearingInLineCount { get; }
    int MaxStipulationsLineCount { get; }
    float IgnoreAllCapsPrefixOccuringOnLinePercent { get; }
    float IgnoreFirstLineOccurringOnPagePercent { get; }
    int IgnoreFirstLineMinPageCount { get; }
    int UnsynchBeginLineCountPenaltyThreshold { get; }
    int UnsynchEndLineCountPenaltyThreshold { get; }
    int MaxThreadCount { get; }
    bool IsIntrasegmentInfillEnabled { get; }
    bool IsIntersegmentInfillEnabled { get; }
    int SegmentBeginMarkerSearchWindowLineCount { get; }
    int SegmentEndMarkerSearchWindowLineCount { get; }
}
