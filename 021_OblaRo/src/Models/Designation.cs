using OblaRo.Collections;
using OblaRo.Data;
using OblaRo.Media;

namespace OblaRo.Models;

/// <summary>
/// A designation: a run of transcript lines of a deposition segment, with the video time they
/// play (its limit) and its links to exhibits.
/// </summary>
public class Designation : L3MediaWithFile<Designation, DesignationAttributes, DepositionSegment, Link>, IClipRecord, IAnnotationRecord
{
    private Limit? _limit;

    public Designation(IDataContext dataContext)
        : base(MediaType.Designation, dataContext)
    {
        // As a clip's: the designation is the first entry of its own shared annotation list.
        SharedAnnotations = new RecordList<IAnnotationRecord>();
        SharedAnnotations.SetItems(this);
    }

    public IRecordList<IAnnotationRecord> SharedAnnotations { get; }

    /// <summary>
    /// A designation has a treatment file once its zoom or drawing is saved (Save Zoom deletes it again).
    /// </summary>
    public bool HasTreatmentFile => FileExists;

    public override string GetRelativeFolderPath()
        => this.GetDefaultRelativeFolderPath();

    public void SetDefaultFilename()
    {
        if (!string.IsNullOrWhiteSpace(Filename))
            return;

        if (this.TryGetDefaultFilename(out string? filename))
            Filename = filename;
    }

    IAnnotationAttributes? IMediaRecord<IAnnotationAttributes>.GetAttributes() => GetAttributes();

    IAnnotationAttributes? IMediaRecord<IAnnotationAttributes>.Attributes => Attributes;

    /// <summary>
    /// When set, the designation's text is its edited lines alone rather than the transcript's.
    /// Not stored.
    /// </summary>
    public bool UseEditedLinesForAllText { get; set; }

    public override IMediaSourceRecord? MediaSourceRecord => Parent;

    public Limit? Limit
    {
        get => _limit;
        set
        {
            if (!Notifier.SetProperty(ref _limit, value, out var oldValue))
                return;

            if (oldValue is not null)
                UnbindAssociatedRecord(oldValue);

            if (value is not null)
            {
                if (AutoId > 0)
                    value.L3Id = AutoId;
                if (L2Id > 0)
                    value.L2Id = L2Id;
                BindAssociatedRecord(value);
            }

            OnPropertyChanged();
        }
    }

    ILimit? IHasLimit.Limit
    {
        get => Limit;
        set => Limit = (Limit?)value;
    }

    public Limit CreateLimit() => new(DataContext);

    /// <summary>A deep copy carries a copy of the limit, so a cloned designation keeps its lines and time apart from the source's.</summary>
    public override void CopyTo(Designation destination, bool doNotCopyPrimaryKey, bool deepCopy)
    {
        base.CopyTo(destination, doNotCopyPrimaryKey, deepCopy);
        if (deepCopy && destination.Limit is null && Limit is { } limit)
            destination.Limit = limit.Clone(doNotCopyPrimaryKey, true);
    }

    public TimeRange TimeRange => Limit?.TimeRange ?? TimeRange.Empty;

    public TimeSpan Duration => Limit?.Duration ?? TimeSpan.Zero;

    /// <summary>
    /// Tunes the start of the designation to <paramref name="beginTime"/>.
    /// </summary>
    public void TuneBegin(TimeSpan beginTime) => Limit?.SetBeginTime(beginTime, true);

    /// <summary>
    /// Tunes the end of the designation to <paramref name="endTime"/>.
    /// </summary>
    public void TuneEnd(TimeSpan endTime) => Limit?.SetEndTime(endTime, true);

    /// <summary>
    /// Keeps the limit from ending before it begins or beginning before zero.
    /// </summary>
    public void CorrectTimeRangeIfInvalid()
    {
        if (Limit is not { } limit)
            return;

        if (limit.StartTime < TimeSpan.Zero)
            limit.StartTime = TimeSpan.Zero;
        if (limit.StopTime < limit.StartTime)
            limit.StopTime = limit.StartTime;
    }

    /// <summary>
    /// Sets the limit's MaxLineTime to the longest line of the designation; false (leaving it as it
    /// was) when the designation has no lines.
    /// </summary>
    public bool SetMaxLineTime()
    {
        var lines = GetDesignationLines(true);
        if (Limit is not { } limit || lines.Count == 0)
            return false;

        limit.MaxLineTime = lines.Max(l => l.Duration).TotalSeconds;
        return true;
    }

    /// <summary>
    /// The transcript lines of the designation, with its edited text unless
    /// <paramref name="doNotIncludeEdits"/> is set.
    /// </summary>
    public IReadOnlyArray<TranscriptLine> GetDesignationLines(bool doNotIncludeEdits = false)
        => GetDesignationLines(doNotIncludeEdits, out _);

    /// <summary>
    /// The transcript lines of the designation; <paramref name="indexRange"/> is where they stand in
    /// the whole transcript.
    /// </summary>
    public IReadOnlyArray<TranscriptLine> GetDesignationLines(bool doNotIncludeEdits, out RangeI indexRange)
    {
        indexRange = RangeI.Empty;
        var edits = Attributes?.EditedLines;

        if (UseEditedLinesForAllText && !doNotIncludeEdits && edits is { Count: > 0 })
        {
            indexRange = new RangeI(0, edits.Count - 1);
            return edits.ToReadOnly();
        }

        var range = Limit?.PageLineRange ?? PageLineRange.Empty;
        if (range.IsEmpty || !this.TryGetTranscriptLines(out var transcriptLines))
            return ReadOnlyArray<TranscriptLine>.Empty;

        var first = -1;
        var result = new List<TranscriptLine>();
        for (var i = 0; i < transcriptLines.Count; i++)
        {
            var line = transcriptLines[i];
            if (!range.Contains(line.PageLine))
                continue;

            if (first < 0)
                first = i;

            var edit = doNotIncludeEdits ? null : edits?.FirstOrDefault(e => e.PageLine == line.PageLine);
            if (edit is not null)
            {
                var edited = line.Clone(true);
                edited.Prefix = edit.Prefix;
                edited.Text = edit.Text;
                edited.IsEdited = true;
                line = edited;
            }

            result.Add(line);
        }

        if (first >= 0)
            indexRange = new RangeI(first, first + result.Count - 1);

        return result.ToReadOnly();
    }

    /// <summary>
    /// The default name is the page-line range, e.g. "12:3 - 14:25".
    /// </summary>
    public override bool SetDefaultName()
    {
        var name = GetDefaultName();
        if (name is null || name == Name)
            return false;

        Name = name;
        return true;
    }

    public bool HasDefaultName() => string.IsNullOrEmpty(Name) || Name == GetDefaultName();

    private string? GetDefaultName()
        => Limit?.PageLineRange is { IsEmpty: false } r ? $"{r.Begin} - {r.End}" : null;

    protected override void OnDatabaseIdChanged()
    {
        base.OnDatabaseIdChanged();

        // The limit follows the designation's key and its segment's.
        if (Limit is { } limit)
        {
            if (AutoId > 0)
                limit.L3Id = AutoId;
            if (L2Id > 0)
                limit.L2Id = L2Id;
        }

        // As a clip's: a file name that is already set is kept.
        SetDefaultFilename();
    }
}
