/*
 * Carries the statistics of a transcript sync run, each held in a StringDto or ValueDto. A value
 * that was never recorded can then be left out of the XML and kept apart from zero or empty. The
 * constructor wraps every field of the model. CopyTo writes back only the fields that are present
 * and leaves the rest of the destination as it was, so applying this DTO to a populated model
 * updates it rather than resetting it. XmlType names the serialized type SyncInfo.
 */
#region

using System;
using System.Xml.Serialization;
using OblaRo.Models;

#endregion

namespace OblaRo.Dto;

[XmlType("SyncInfo")]
public class TranscriptSyncInfoDto : CreateableDto<TranscriptSyncInfo>
{
    public TranscriptSyncInfoDto()
    {
    }

    public TranscriptSyncInfoDto(TranscriptSyncInfo source)
    {
        SynchedByVersion = Dto.Create(source.SynchedByVersion, false);
        SynchedBy = Dto.Create(source.SynchedBy, false);
        SynchedOn = Dto.Create(source.SynchedOn);
        SynchedTranscriptRange = Dto.Create(source.SynchedTranscriptRange);
        SynchedVideoRange = Dto.Create(source.SynchedVideoRange);
        SynchableLineCountInRange = Dto.Create(source.SynchableLineCountInRange);
        Score = Dto.Create(source.Score);
        MaxContiguousSkippedLineCount = Dto.Create(source.MaxContiguousSkippedLineCount);
        MaxContiguousSkippedLineRange = Dto.Create(source.MaxContiguousSkippedLineRange);
        SynchRuntime = Dto.Create(source.SynchRuntime);
        SynchRate = Dto.Create(source.SynchRate);
        SynchedLineCount = Dto.Create(source.SynchedLineCount);
        SkippedLineCount = Dto.Create(source.SkippedLineCount);
        UnsynchedBeginLineCount = Dto.Create(source.UnsynchedBeginLineCount);
        UnsynchedEndLineCount = Dto.Create(source.UnsynchedEndLineCount);
        TotalLineCount = Dto.Create(source.TotalLineCount);
        SynchableLinePercent = Dto.Create(source.SynchableLinePercent);
    }

    /// <summary>
    /// With no XML attributes, each property serializes as a child element named after it, its
    /// content written by the wrapper's WriteXml and left empty when missing.
    /// </summary>
    public StringDto SynchedBy { get; set; }

    public StringDto SynchedByVersion { get; set; }

    public ValueDto<DateTime> SynchedOn { get; set; }

    public ValueDto<TimeSpan> SynchRuntime { get; set; }

    public ValueDto<float> SynchRate { get; set; }

    public ValueDto<PageLineRange> SynchedTranscriptRange { get; set; }

    public ValueDto<TimeRange> SynchedVideoRange { get; set; }

    public ValueDto<int> SynchableLineCountInRange { get; set; }

    public ValueDto<int> MaxContiguousSkippedLineCount { get; set; }

    public ValueDto<PageLineRange> MaxContiguousSkippedLineRange { get; set; }

    public ValueDto<int> SynchedLineCount { get; set; }

    public ValueDto<int> SkippedLineCount { get; set; }

    public ValueDto<int> UnsynchedBeginLineCount { get; set; }

    public ValueDto<int> UnsynchedEndLineCount { get; set; }

    public ValueDto<int> TotalLineCount { get; set; }

    public ValueDto<float> SynchableLinePercent { get; set; }

    public ValueDto<float> Score { get; set; }

    /// <summary>
    /// CopyTo is a merge: a null wrapper or one without a value makes TryGetValue return false, so
    /// that destination field keeps its current value.
    /// </summary>
    public override void CopyTo(TranscriptSyncInfo destination, bool deepCopy = false)
    {
        // The string extension also turns the escaped text \t into a tab, so a version or name
        // stored as \t comes back as a tab.
        if (SynchedByVersion.TryGetValue(out var synchedByVersion))
        {
            destination.SynchedByVersion = synchedByVersion;
        }
        if (SynchedBy.TryGetValue(out var synchedBy))
        {
            destination.SynchedBy = synchedBy;
        }
        // The explicit type argument matches the one inferred from the wrapper, as in the calls
        // below.
        if (SynchedOn.TryGetValue<DateTime>(out var synchedOn))
        {
            destination.SynchedOn = synchedOn;
        }
        if (SynchedTranscriptRange.TryGetValue(out var synchedTranscriptRange))
        {
            destination.SynchedTranscriptRange = synchedTranscriptRange;
        }
        if (SynchedVideoRange.TryGetValue<TimeRange>(out var synchedVideoRange))
        {
            destination.SynchedVideoRange = synchedVideoRange;
        }
        if (SynchableLineCountInRange.TryGetValue<int>(out var synchableLineCountInRange))
        {
            destination.SynchableLineCountInRange = synchableLineCountInRange;
        }
        // Score is copied only when present; a stored 0 is present and does overwrite the
        // destination, unlike a missing score.
        if (Score.TryGetValue<float>(out var score))
        {
            destination.Score = score;
        }
        if (MaxContiguousSkippedLineCount.TryGetValue<int>(out var maxContiguousSkippedLineCount))
        {
            destination.MaxContiguousSkippedLineCount = maxContiguousSkippedLineCount;
        }
        if (MaxContiguousSkippedLineRange.TryGetValue<PageLineRange>(out var maxContiguousSkippedLineRange))
        {
            destination.MaxContiguousSkippedLineRange = maxContiguousSkippedLineRange;
        }
        if (SynchRuntime.TryGetValue<TimeSpan>(out var synchRuntime))
        {
            destination.SynchRuntime = synchRuntime;
        }
        if (SynchRate.TryGetValue<float>(out var synchRate))
        {
            destination.SynchRate = synchRate;
        }
        if (SynchedLineCount.TryGetValue<int>(out var synchedLineCount))
        {
            destination.SynchedLineCount = synchedLineCount;
        }
        if (SkippedLineCount.TryGetValue<int>(out var skippedLineCount))
        {
            destination.SkippedLineCount = skippedLineCount;
        }
        if (UnsynchedBeginLineCount.TryGetValue<int>(out var unsynchedBeginLineCount))
        {
            destination.UnsynchedBeginLineCount = unsynchedBeginLineCount;
        }
        if (UnsynchedEndLineCount.TryGetValue<int>(out var unsynchedEndLineCount))
        {
            destination.UnsynchedEndLineCount = unsynchedEndLineCount;
        }
        if (TotalLineCount.TryGetValue<int>(out var totalLineCount))
        {
            destination.TotalLineCount = totalLineCount;
        }
        if (SynchableLinePercent.TryGetValue<float>(out var synchableLinePercent))
        {
            destination.SynchableLinePercent = synchableLinePercent;
        }
    }
}
