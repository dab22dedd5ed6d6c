/*
 * Models one transcript line as a change-notifying object whose serializable fields are registered
 * in FillSerializableFields. Page and Line sit behind the combined PageLine and PgLn forms, and
 * the video start and stop times sit behind VideoStart, VideoStop and VideoRange. Setters raise
 * notifications for these dependent views. TranscriptToolkit can split a raw line into prefix and
 * text, and PrefixedText and AccessibilityCaption join them back for display.
 */
using System.Text.Json.Serialization;

using OblaRo.Data;
using OblaRo.Transcripts;

namespace OblaRo.Models;

public class TranscriptLine : SerializableObject<TranscriptLine>
{
    private string? _prefix;
    private string? _text;
    private int _page;
    private int _line;
    private TimeSpan _videoStartTime;
    private TimeSpan _videoStopTime;
    private int _index;
    private float? _syncScore;

    public TranscriptLine()
        : base(default(DataObjectType))
    { }

    public void SetPrefixAndText(string transcriptLine)
    {
        // When parsing fails, both properties keep their previous values. On success, a null part
        // becomes an empty string.
        if (TranscriptToolkit.TryParsePrefixAndText(
            transcriptLine,
            out var prefix,
            out var text))
        {
            Prefix = prefix ?? string.Empty;
            Text = text ?? string.Empty;
        }
    }

    /// <summary>
    /// This is for compatibility testing to verify a transcript line has been loaded
    /// with the correct serialization. It does not participate in the normal application flow.
    /// </summary>
    public override bool IsEquivalent(object? other, Tolerance tolerance)
    {
        // Compares the position, video, content and flag members, and SyncScore is not part of the
        // comparison.
        if (other is not TranscriptLine o)
            return false;

        if (Page != o.Page
            || Line != o.Line
            || Index != o.Index)
            return false;

        if (VideoId != o.VideoId
            || VideoStartTime != o.VideoStartTime
            || VideoStopTime != o.VideoStopTime)
            return false;

        if (Prefix != o.Prefix
            || Text != o.Text)
            return false;

        if (IsEdited != o.IsEdited
            || IsSynced != o.IsSynced
            || IsRedacted != o.IsRedacted)
            return false;

        return true;
    }

    protected override void FillSerializableFields(IDataFields fields)
    {
        base.FillSerializableFields(fields);

        // Page, Line and PgLn are three entries over the same two fields, so whichever is applied
        // last decides the values. The stored name for SyncScore is "ProSyncScore". Incoming Text
        // is trimmed here, although the Text property itself does not trim.
        fields.ForType<TranscriptLine>()
            .Add("Page", r => r.Page, (r, v) => r.Page = v)
            .Add("Line", r => r.Line, (r, v) => r.Line = v)
            .Add("PgLn", r => r.PgLn, (r, v) => r.PgLn = v)
            .Add("Index", r => r.Index, (r, v) => r.Index = v)

            .Add("VideoId", r => r.VideoId, (r, v) => r.VideoId = v)
            .Add("VideoStart", r => r.VideoStart, (r, v) => r.VideoStart = v)
            .Add("VideoStop", r => r.VideoStop, (r, v) => r.VideoStop = v)
            .Add("Prefix", r => r.Prefix, (r, v) => r.Prefix = v)
            .Add("Text", r => r.Text, (r, v) => r.Text = v?.Trim())
            .Add("ProSyncScore", r => r.SyncScore, (r, v) => r.SyncScore = v)

            // Flags
            .Add("IsEdited", r => r.IsEdited, (r, v) => r.IsEdited = v)
            .Add("IsSynced", r => r.IsSynced, (r, v) => r.IsSynced = v)
            .Add("IsRedacted", r => r.IsRedacted, (r, v) => r.IsRedacted = v)
            ;
    }


    /// <summary>
    /// Full caption for the control, for use by the screen reader
    /// </summary>
    public string AccessibilityCaption =>
        $"{PageLine} {PrefixedText}";


    /// <summary>
    /// Local zero-based index in <see cref="ITranscriptViewModel.Lines"/>.
    /// </summary>
    public int Index
    {
        get => _index;
        set
        {
            if (Notifier.SetProperty(ref _index, value))
                OnPropertyChanged();
        }
    }

    public TimeSpan Duration => VideoStopTime - VideoStartTime;

    /// <summary>
    /// A prefix is joined to the text with a period and two spaces, so Prefix "Q" and Text "Yes"
    /// give "Q.  Yes". With no prefix the text alone is used, and a null text gives an empty
    /// string.
    /// </summary>
    public string PrefixedText =>
        (IsPrefixed? Prefix + ".  " + Text : Text) ?? string.Empty;

    public bool IsPrefixed => !string.IsNullOrEmpty(Prefix);

    public int Page
    {
        get => _page;
        set
        {
            if (Notifier.SetProperty(ref _page, value))
            {
                OnPropertyChanged(nameof(PageLine));
                OnPropertyChanged();
            }
        }
    }

    public int Line
    {
        get => _line;
        set
        {
            if (Notifier.SetProperty(ref _line, value))
            {
                OnPropertyChanged(nameof(PageLine));
                OnPropertyChanged();
            }
        }
    }

    public PageLine PageLine
    {
        get => new(Page, Line);
        set
        {
            // Page and Line are assigned inside one notify-suspension scope, and each setter still
            // raises its own PageLine notification.
            using (BeginNotifySuspensionScope())
            {
                Page = value.Page;
                Line = value.Line;
            }
        }
    }

    public float? SyncScore
    {
        get => _syncScore;
        // SyncScore, Prefix and Text only update their field through SetProperty and make no
        // OnPropertyChanged call of their own, unlike Page or the video times.
        set => Notifier.SetProperty(ref _syncScore, value);
    }

    /// <summary>
    /// Serialization property which encapsulates <see cref="Page"/> and <see cref="Line"/>
    /// for loading and saving, not for general use.
    /// </summary>
    public int PgLn
    {
        // PgLn is a single-integer form of page and line, converted by PageLine in both
        // directions. Writing it replaces Page and Line through the PageLine setter.
        get => PageLine.PgLn;
        set => PageLine = new PageLine(value);
    }

    /// <summary>
    /// VideoId and the three flags are plain auto-properties with no change notification.
    /// </summary>
    public int VideoId { get; set; }

    public double VideoStart
    {
        get => (double)VideoStartTime.TotalSeconds;
        // The value is in seconds, so 2.5 sets a start time of 2.5 seconds. The getter returns
        // TotalSeconds of the same TimeSpan, so VideoStart and VideoStartTime always agree.
        set => VideoStartTime = TimeSpan.FromSeconds(value);
    }

    public double VideoStop
    {
        get => (double)VideoStopTime.TotalSeconds;
        set => VideoStopTime = TimeSpan.FromSeconds(value);
    }

    public TimeSpan VideoStartTime
    {
        get => _videoStartTime;
        set
        {
            if (Notifier.SetProperty(ref _videoStartTime, value))
            {
                // VideoStart and VideoRange are derived from this field, so listeners bound to
                // them are notified too.
                OnPropertyChanged(nameof(VideoStart));
                OnPropertyChanged(nameof(VideoRange));
                OnPropertyChanged();
            }
        }
    }

    public TimeSpan VideoStopTime
    {
        get => _videoStopTime;
        set
        {
            if (Notifier.SetProperty(ref _videoStopTime, value))
            {
                OnPropertyChanged(nameof(VideoStop));
                OnPropertyChanged(nameof(VideoRange));
                OnPropertyChanged();
            }
        }
    }

    public TimeRange VideoRange
    {
        get => new(VideoStartTime, VideoStopTime);
        set
        {
            using (BeginNotifySuspensionScope())
            {
                VideoStartTime = value.Begin;
                VideoStopTime = value.End;
            }
        }
    }

    public string? Prefix
    {
        get => _prefix;
        // The prefix is trimmed before it is stored, so " Q " becomes "Q". A prefix of only
        // whitespace becomes empty, which makes IsPrefixed false.
        set => Notifier.SetProperty(ref _prefix, value?.Trim());
    }

    public string? Text
    {
        get => _text;
        set => Notifier.SetProperty(ref _text, value);
    }

    public bool IsEdited { get; set; }

    public bool IsSynced { get; set; }

    public bool IsRedacted { get; set; }
}
