/*
 * Represents a stored transcript record. FillSerializableFields maps its properties to stored
 * field names, and each persisted setter marks the record dirty and raises notifications only when
 * the value actually changes. Relative folder and file paths are built from Filename and L1Id,
 * while absolute paths and file existence are left to the data context and its file manager.
 * OnChanged empties Lines, and the TranscriptExtensions helpers call
 * TranscriptToolkit.TryLoadTranscriptDto whenever a caller asks for lines and that list is empty.
 * Sync state is not registered as a serializable field and moves between copies through CopyTo.
 */
using System.Collections.Concurrent;
using Humanizer;

using OblaRo.Collections;
using OblaRo.Data;
using OblaRo.Extensions;
using OblaRo.IO;
using OblaRo.Transcripts;

namespace OblaRo.Models;

public class Transcript : Record<Transcript>, IRecordWithFile
{
    private int   _autoId;
    private int   _l1Id;
    private string? _filename;
    private string? _deponent;
    private DateTime? _dateTime;

    private int _firstPgLn;
    private int _lastPgLn;

    private int _linesPerPage;

    private TranscriptSyncInfo? _syncInfo;
    private IReadOnlyList<TranscriptSyncInfo> _syncHistory = Array.Empty<TranscriptSyncInfo>();

    public IObservableList<TranscriptLine> Lines { get; } = new ObservableList<TranscriptLine>();

    public Transcript(IDataContext dataContext)
        : base(dataContext)
    {
        // Each new instance starts with a key from GetNextPhantomPrimaryKey. AutoId is registered
        // as PrimaryKeyAutoIncrement, and PrimaryKey reads and writes this same field.
        _autoId = GetNextPhantomPrimaryKey();
    }

    public override string ToString() =>
        this.ToDiagnostic(Deponent);

    public override void CopyTo(Transcript destination, bool doNotSetPrimaryKey, bool deepCopy)
    {
        base.CopyTo(destination, doNotSetPrimaryKey, deepCopy);
        // SyncInfo and SyncHistory are absent from the serializable field list, so they are
        // assigned here after the base copy. The history list reference is handed over as it is,
        // whatever deepCopy says.
        destination.SyncHistory = SyncHistory;
        destination.SyncInfo = SyncInfo;
    }

    protected override void FillSerializableFields(IDataFields fields)
    {
        base.FillSerializableFields(fields);

        // The stored name for Date is "DepositionDate", while every other entry uses its property
        // name. Renaming a string here changes which persisted field it reads and writes.
        fields.ForType<Transcript>()
            .Add("AutoId", r => r.AutoId, (r, v) => r.AutoId = v, DataKeyField.PrimaryKeyAutoIncrement)
            .Add("L1Id", r => r.L1Id, (r, v) => r.L1Id = v)
            .Add("Filename", r => r.Filename, (r, v) => r.Filename = v)
            .Add("Deponent", r => r.Deponent, (r, v) => r.Deponent = v)
            .Add("DepositionDate", r => r.Date, (r, v) => r.Date = v)
            .Add("FirstPgLn", r => r.FirstPgLn, (r, v) => r.FirstPgLn = v)
            .Add("LastPgLn", r => r.LastPgLn, (r, v) => r.LastPgLn = v)
            .Add("LinesPerPage", r => r.LinesPerPage, (r, v) => r.LinesPerPage = v);
    }

    /// <summary>
    /// Return the absolute folder path for this transcript.
    /// </summary>
    public string? GetAbsoluteFolderPath() =>
        DataContext.GetAbsoluteFolderPath(this);

    /// <summary>
    /// Return the absolute file path for this transcript.
    /// </summary>
    public string? GetAbsoluteFilePath() =>
        DataContext.GetAbsoluteFilePath(this);

    /// <summary>
    /// Return the folder path for this transcript relative to <see cref="IDataContext.WorkingFolder"/>.
    /// Relative folder paths for transcripts combine the source filename and the unique LIT identifier.
    /// </summary>
    public string? GetRelativeFolderPath()
    {
        // With no Filename there is no folder. Otherwise the extension is dropped and L1Id is
        // appended in parentheses, so Filename "Depo.xml" with L1Id 42 gives "Depo (42)".
        if (Filename is { } myFilename)
        {
            var trimmedFilename = Path.GetFileNameWithoutExtension(myFilename);
            return $"{trimmedFilename} ({L1Id})";
        }

        return null;
    }

    /// <summary>
    /// Return the file path for this transcript relative to <see cref="IDataContext.WorkingFolder"/>.
    /// </summary>
    public string? GetRelativeFilePath()
    {
        if (Filename is { } myFilename)
        {
            var folder = GetRelativeFolderPath();
            // The file sits inside its own folder, so the example above gives "Depo (42)" combined
            // with "Depo.xml". The folder is not null here because GetRelativeFolderPath returns a
            // value whenever Filename is non-null.
            return Path.Combine(folder!, myFilename);
        }

        return null;
    }

    public void SetDefaultFilename()
    {
        var depo = Deponent;
        var date = Date.ToTranscriptDateTimeString(false);
        // Nothing is set when Deponent is null or empty, so an existing Filename stays. Otherwise
        // the deponent and the formatted date are joined by a space and trimmed, so an empty date
        // leaves no trailing space. The result gets ".xml" and is sanitized with '_' as the
        // replacement character.
        if (!string.IsNullOrEmpty(depo))
        {
            var proposed = (depo! + " " + date).Trim() + ".xml";
            Filename = PathHelper.SanitizeFilename(proposed, '_');
        }
    }

    /// <summary>
    /// Clearing Lines here makes TranscriptExtensions.TryGetTranscriptLines see an empty list and
    /// call TranscriptToolkit.TryLoadTranscriptDto on the next request.
    /// </summary>
    protected override void OnChanged()
    {
        base.OnChanged();

        // Ensure lines are reloaded next time
        Lines.Clear();
    }

    public string? FriendlyDate =>
        Date.ToTranscriptDateTimeString(false);

    public int AutoId
    {
        get => _autoId;
        set
        {
            // As in the other persisted setters, SetDirty and the notification run only when
            // SetProperty reports a changed value, so assigning the same value leaves the record
            // clean.
            if (Notifier.SetProperty(ref _autoId, value))
            {
                SetDirty();
                OnPropertyChanged();
            }
        }
    }

    public int L1Id
    {
        get => _l1Id;
        set
        {
            if (Notifier.SetProperty(ref _l1Id, value))
            {
                SetDirty();
                OnPropertyChanged();
            }
        }
    }

    public string? Filename
    {
        get => _filename;
        set
        {
            if (Notifier.SetProperty(ref _filename, value))
            {
                SetDirty();
                OnPropertyChanged();
            }
        }
    }

    public string? Deponent
    {
        get => _deponent;
        set
        {
            if (Notifier.SetProperty(ref _deponent, value))
            {
                SetDirty();
                OnPropertyChanged();
            }
        }
    }

    public DateTime? Date
    {
        get => _dateTime;
        set
        {
            if (Notifier.SetProperty(ref _dateTime, value))
            {
                SetDirty();
                OnPropertyChanged();
            }
        }
    }

    public int FirstPgLn
    {
        // Reads never go below 101, so a stored 0 or 57 reads as 101 and a stored 205 reads as
        // 205. The setter compares against the raw field, so writing 101 over a stored 0 still
        // counts as a change.
        get => _firstPgLn > 101 ? _firstPgLn : 101;
        set
        {
            if (Notifier.SetProperty(ref _firstPgLn, value))
            {
                SetDirty();
                // PageLineRange is computed from this property, so its change is raised as well.
                OnPropertyChanged(nameof(PageLineRange));
                OnPropertyChanged();
            }
        }
    }

    public int LastPgLn
    {
        get => _lastPgLn > 101 ? _lastPgLn : 101;
        set
        {
            if (Notifier.SetProperty(ref _lastPgLn, value))
            {
                SetDirty();
                OnPropertyChanged(nameof(PageLineRange));
                OnPropertyChanged();
            }
        }
    }

    public PageLineRange PageLineRange
    {
        get => new(FirstPgLn, LastPgLn);
        set
        {
            // Both ends are assigned inside one notify-suspension scope, and only the PgLn of each
            // end is kept. Each value still passes through its own setter, and the 101 floor
            // applies when it is read back.
            using (BeginNotifySuspensionScope())
            {
                FirstPgLn = value.Begin.PgLn;
                LastPgLn = value.End.PgLn;
            }
        }
    }

    public int LinesPerPage
    {
        get => _linesPerPage;
        set
        {
            if (Notifier.SetProperty(ref _linesPerPage, value))
            {
                SetDirty();
                OnPropertyChanged();
            }
        }
    }

    #region Local properties

    public override int PrimaryKey
    {
        get => AutoId;
        set => AutoId = value;
    }

    public TranscriptSyncInfo? SyncInfo
    {
        get => _syncInfo;
        set
        {
            // Unlike the persisted properties, SyncInfo and SyncHistory never call SetDirty, so
            // changing sync state alone leaves the record clean.
            if (Notifier.SetProperty(ref _syncInfo, value))
                OnPropertyChanged();
        }
    }

    public IReadOnlyList<TranscriptSyncInfo> SyncHistory
    {
        get => _syncHistory;
        set
        {
            if (Notifier.SetProperty(ref _syncHistory, value))
                OnPropertyChanged();
        }
    }

    public bool FileExists =>
        DataContext.FileManager.IsFile(GetAbsoluteFilePath()!);

    /// <summary>
    /// Indicates whether the main transcript file is part of the transcript payload and should
    /// follow the transcript lifecycle such as deletion.
    ///
    /// We need to keep this in mind when dealing with sync files.
    /// </summary>
    public virtual bool OwnsFile => true;

    #endregion
}


public static class TranscriptExtensions
{
    /// <summary>
    /// A designation reaches its lines through its grandparent, using the Deposition overload. A
    /// null designation or a missing parent at either level gives false with empty lines.
    /// </summary>
    public static bool TryGetTranscriptLines(
        this Designation? d,
        out IReadOnlyArray<TranscriptLine> lines) =>
        (d?.Parent?.Parent).TryGetTranscriptLines(out lines);


    public static bool TryGetTranscriptLines(
        this Deposition? d,
        out IReadOnlyArray<TranscriptLine> lines)
    {
        var t = d?.Transcript;
        // The call fails with an empty array when the deposition or its transcript is null. It
        // also fails when Lines is empty and TryLoadTranscriptDto fails too. The loaded dto itself
        // is not used here.
        if (t is null
            || (t.Lines.Count == 0 && !TranscriptToolkit.TryLoadTranscriptDto(d!, out var dto)))
        {
            lines = ReadOnlyArray<TranscriptLine>.Empty;
            return false;
        }

        lines = t.Lines.ReadOnly;
        // Even after a successful load, the result is true only if Lines now holds at least one
        // line.
        return lines.Count > 0;
    }
}
