/*
 * Holds one time span and one page-line span, and keeps the seconds, TimeSpan and PageLine views
 * of the same backing fields in step. Each tracked setter calls Notifier.SetProperty with its own
 * notification suppressed and returns early when the value is unchanged. Otherwise it marks the
 * record dirty and then raises change events for the property and every property derived from it.
 * The start-tuned and stop-tuned states are bits in Flags, and moving an already-set page line
 * clears the matching bit. CopyTo and FillSerializableFields both work from the same data-field
 * list.
 */
using Humanizer;
using OblaRo.Data;
using OblaRo.Messaging;
using System.Buffers;

namespace OblaRo.Models;

public class Limit : Record<Limit>, IHasDuration, ILimit
{
    private TimeSpan _startTime;
    private TimeSpan _stopTime;
    private int _firstPageLine;
    private int _lastPageLine;
    private int _highlighterId;
    private LimitFlags _flags;
    private int _autoId;
    private int _l3Id;
    private int _l2Id;

    /// <summary>
    /// AutoId, which is also PrimaryKey, starts from GetNextPhantomPrimaryKey rather than zero.
    /// </summary>
    public Limit(IDataContext dataContext) : base(dataContext) => AutoId = GetNextPhantomPrimaryKey();

    /// <summary>
    /// A null isTuned leaves IsStartTuned as it was, while true or false overwrites it; the
    /// StartTime setter never touches the tuned bit itself.
    /// </summary>
    public void SetBeginTime(TimeSpan beginTime, bool? isTuned = null)
    {
        StartTime = beginTime;
        if (isTuned != null) IsStartTuned = isTuned.Value;
    }

    public void SetEndTime(TimeSpan endTime, bool? isTuned = null)
    {
        StopTime = endTime;
        if (isTuned != null) IsStopTuned = isTuned.Value;
    }

    /// <summary>
    /// There is no ordering check, so a stop before the start gives a negative span; a start of 10
    /// s and a stop of 25 s give 15 s.
    /// </summary>
    public TimeSpan Duration => StopTime - StartTime;

    public TimeRange TimeRange => new TimeRange(StartTime, StopTime);

    public LimitFlags Flags
    {
        get => _flags;
        set
        {
            // SetDirty runs before OnPropertyChanged, so the record is already dirty when
            // listeners react.
            if (!Notifier.SetProperty(ref _flags, value, out _, suppressPropertyChanged: true)) return;
            SetDirty();
            OnPropertyChanged();
        }
    }

    public int AutoId
    {
        get => _autoId;
        set
        {
            if (!Notifier.SetProperty(ref _autoId, value, out _, suppressPropertyChanged: true)) return;
            SetDirty();
            OnPropertyChanged();
        }
    }

    public int L2Id
    {
        get => _l2Id;
        set
        {
            if (!Notifier.SetProperty(ref _l2Id, value, out _, suppressPropertyChanged: true)) return;
            SetDirty();
            OnPropertyChanged();
        }
    }

    public int L3Id
    {
        get => _l3Id;
        set
        {
            if (!Notifier.SetProperty(ref _l3Id, value, out _, suppressPropertyChanged: true)) return;
            SetDirty();
            OnPropertyChanged();
        }
    }

    public double Start
    {
        get => StartTime.TotalSeconds;
        // Start is the form that gets serialized; 1.5 becomes a StartTime of 1.5 seconds.
        set => StartTime = TimeSpan.FromSeconds(value);
    }

    public TimeSpan StartTime
    {
        get => _startTime;
        set
        {
            if (!Notifier.SetProperty(ref _startTime, value, out _, suppressPropertyChanged: true)) return;
            SetDirty();
            // Duration, TimeRange and Start are all computed from StartTime, so each of them gets
            // its own change event.
            OnPropertyChanged(nameof(Duration));
            OnPropertyChanged(nameof(TimeRange));
            OnPropertyChanged(nameof(Start));
            OnPropertyChanged();
        }
    }

    public double Stop
    {
        get => StopTime.TotalSeconds;
        set => StopTime = TimeSpan.FromSeconds(value);
    }

    public TimeSpan StopTime
    {
        get => _stopTime;
        set
        {
            if (!Notifier.SetProperty(ref _stopTime, value, out _, suppressPropertyChanged: true)) return;
            SetDirty();
            OnPropertyChanged(nameof(Duration));
            OnPropertyChanged(nameof(TimeRange));
            OnPropertyChanged(nameof(Stop));
            OnPropertyChanged();
        }
    }

    public int FirstPgLn
    {
        get => _firstPageLine;
        set
        {
            var orig = _firstPageLine;
            if (!Notifier.SetProperty(ref _firstPageLine, value, out _, suppressPropertyChanged: true)) return;
            // Only a change away from a nonzero line clears StartTuned. Going from 0 to 120 keeps
            // the bit, but going from 120 to 130 clears it.
            if (orig != 0 && orig != value) IsStartTuned = false;
            SetDirty();
            OnPropertyChanged(nameof(FirstPageLine));
            OnPropertyChanged(nameof(PageLineRange));
            OnPropertyChanged();
        }
    }

    public int LastPgLn
    {
        get => _lastPageLine;
        set
        {
            var orig = _lastPageLine;
            if (!Notifier.SetProperty(ref _lastPageLine, value, out _, suppressPropertyChanged: true)) return;
            // This is the same rule as FirstPgLn, applied to the StopTuned bit.
            if (orig != 0 && orig != value) IsStopTuned = false;
            SetDirty();
            OnPropertyChanged(nameof(LastPageLine));
            OnPropertyChanged(nameof(PageLineRange));
            OnPropertyChanged();
        }
    }

    public PageLine FirstPageLine
    {
        // A page line of 0 means unset and maps to PageLine.Empty.
        get => FirstPgLn != 0 ? new PageLine(FirstPgLn) : PageLine.Empty;
        set => FirstPgLn = value.PgLn;
    }

    public PageLine LastPageLine
    {
        get => LastPgLn != 0 ? new PageLine(LastPgLn) : PageLine.Empty;
        set => LastPgLn = value.PgLn;
    }

    public PageLineRange PageLineRange
    {
        // A range exists only when both ends are nonzero, so First 5 with Last 0 yields
        // PageLineRange.Empty.
        get => (FirstPgLn != 0 && LastPgLn != 0) ? new PageLineRange(FirstPgLn, LastPgLn) : PageLineRange.Empty;
        set
        {
            // Both assignments run inside the scope from BeginNotifySuspensionScope, which is
            // disposed after the second one. Each setter can still clear its own tuned bit.
            using (BeginNotifySuspensionScope())
            {
                FirstPgLn = value.BeginPgLn;
                LastPgLn = value.EndPgLn;
            }
        }
    }

    public int HighlighterId
    {
        get => _highlighterId;
        set => Notifier.SetProperty(ref _highlighterId, value);
    }

    /// <summary>
    /// SegmentBarcodeId is persisted under the field name XMLId.
    /// </summary>
    public int SegmentBarcodeId { get; set; }

    public double MaxLineTime { get; set; }

    public bool IsStartTuned
    {
        get => Flags.HasFlag(LimitFlags.StartTuned);
        set
        {
            // The bit is changed through the Flags setter, which marks the record dirty and raises
            // Flags; IsStartTuned is raised afterwards.
            if (value == IsStartTuned) return;
            if (value)
                Flags |= LimitFlags.StartTuned;
            else
                Flags &= ~LimitFlags.StartTuned;
            OnPropertyChanged();
        }
    }

    public bool IsStopTuned
    {
        get => Flags.HasFlag(LimitFlags.StopTuned);
        set
        {
            if (value == IsStopTuned) return;
            if (value)
                Flags |= LimitFlags.StopTuned;
            else
                Flags &= ~LimitFlags.StopTuned;
            OnPropertyChanged();
        }
    }

    public override int PrimaryKey { get => AutoId; set => AutoId = value; }

    /// <summary>
    /// Both ends must be nonzero, which matches the condition PageLineRange uses.
    /// </summary>
    public bool HasPageLines => !FirstPageLine.IsEmpty && !LastPageLine.IsEmpty;

    public override void CopyTo(Limit destination, bool doNotSetPrimaryKey, bool deepCopy)
    {
        if (destination == this) return;
        // Change registrations are rebuilt only when the key is being copied and the destination's
        // key differs.
        var resetRegistrations = !doNotSetPrimaryKey && destination.PrimaryKey != PrimaryKey;

        foreach (var fieldInfo in DataFields)
        {
            // With doNotSetPrimaryKey, the destination keeps its own key, L2Id and L3Id.
            if (doNotSetPrimaryKey && (fieldInfo.IsPrimaryKey || fieldInfo.Name == nameof(L2Id) || fieldInfo.Name == nameof(L3Id))) continue;
            fieldInfo.CopyValue(this, destination, deepCopy);
        }
        // Flags is copied before FirstPGLN and LastPGLN in the field list. Their setters can clear
        // a tuned bit on a destination that already had nonzero lines, so Flags is reassigned here
        // to restore this record's bits.
        destination.Flags = Flags;

        // Nothing is registered when DataMessenger is null.
        if (resetRegistrations && DataMessenger is { } messenger)
        {
            var registrations = destination.GetChangeRegistrations(messenger);
            messenger.Register(registrations);
        }
    }

    protected override void FillSerializableFields(IDataFields fields)
    {
        base.FillSerializableFields(fields);

        // The string names are the stored field names. Flags is stored as int, AutoId is marked as
        // the key field, and Start and Stop are stored in seconds.
        fields
            .ForType<Limit>()
            .Add(nameof(AutoId), r => r.AutoId, (r, v) => r.AutoId = v, DataKeyField.Default)
            .Add(nameof(Flags), r => (int)r.Flags, (r, v) => r.Flags = (LimitFlags)v)
            .Add(nameof(L2Id), r => r.L2Id, (r, v) => r.L2Id = v)
            .Add(nameof(L3Id), r => r.L3Id, (r, v) => r.L3Id = v)
            .Add(nameof(Start), r => r.Start, (r, v) => r.Start = v)
            .Add(nameof(Stop), r => r.Stop, (r, v) => r.Stop = v)
            .Add("FirstPGLN", r => r.FirstPgLn, (r, v) => r.FirstPgLn = v)
            .Add("LastPGLN", r => r.LastPgLn, (r, v) => r.LastPgLn = v)
            .Add(nameof(HighlighterId), r => r.HighlighterId, (r, v) => r.HighlighterId = v)
            .Add("XMLId", r => r.SegmentBarcodeId, (r, v) => r.SegmentBarcodeId = v)
            .Add(nameof(MaxLineTime), r => r.MaxLineTime, (r, v) => r.MaxLineTime = v)
            ;
    }
}
