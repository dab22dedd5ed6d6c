/*
 * Keeps the last records put on the clipboard, next to the text that subclasses write to the
 * platform clipboard through SetTextInternal. Setting records stores them and writes a
 * newline-joined text form of them. Setting a plain string clears the stored records. GetRecords
 * and HasRecords only read the stored array and skip records marked deleted, so the records last
 * only until the next Set call.
 */
namespace OblaRo.Services;

public abstract class Clipboard : ServiceBase, IClipboard
{
    protected Clipboard(IClipboardSerializer serializer, Lazy<IOblaRoContext> oblaRoContext) : base(oblaRoContext)
    {
        this.Serializer = serializer;
    }
    public virtual ClipboardResult<IReadOnlyArray<IRecord>> GetRecords()
    {
        // A null stored array, or one where every record is deleted, gives a failed result with a
        // null Value rather than an empty array.
        var array = ClipboardRecords?.Where(r => r.IsDeleted == false).ToReadOnly();
        if (array == null || array.Count == 0)
        {
            return new(false);
        }
        return new(true, array);
    }
    public virtual async Task Set(IReadOnlyArray<IRecord> records)
    {
        // Cleared before the null or empty check, so an empty call drops the old records but
        // leaves the platform text as it was.
        ClipboardRecords = ReadOnlyArray<IRecord>.Empty;
        if (records == null || records.Count == 0)
        {
            return;
        }
        ClipboardRecords = records;
        var text = GetRecordsText(records);
        await SetTextInternal(text);
    }
    public abstract Task Set(Media.Raster image);
    public async Task Set(string value)
    {
        ClipboardRecords = ReadOnlyArray<IRecord>.Empty;
        await SetTextInternal(value);
    }
    public abstract Task<ClipboardResult<string>> GetText();
    protected abstract Task SetTextInternal(string value);
    protected IReadOnlyArray<IRecord> ClipboardRecords { get; set; } = ReadOnlyArray<IRecord>.Empty;
    protected static string GetRecordsText(IReadOnlyList<IRecord> records)
    {
        // Media records turn into barcodes. Notebooks turn into their attachment barcode, or their
        // name when there is none. Any mix of kinds, such as one media record and one notebook,
        // gives an empty string.
        if (records.All(r => r is IMediaRecord))
        {
            var result = records.Cast<IMediaRecord>().Select(r => r.Barcode);
            return string.Join(Str.Nl, result);
        }
        if (records.All(r => r is Notebook))
        {
            // WhereNotNull drops notebooks that have neither an attachment barcode nor a name, so
            // they add no blank lines.
            var result = records.Cast<Notebook>().Select(r => r.Attachment?.Barcode ?? r.Name).WhereNotNull();
            return string.Join(Str.Nl, result);
        }
        return string.Empty;
    }
    protected IClipboardSerializer Serializer { get; }
    public virtual bool HasRecords
    {
        get
        {
            var records = ClipboardRecords;
            if (records == null)
            {
                return false;
            }
            return records.Where(r => !r.IsDeleted).Any();
        }
    }
    public abstract bool HasText { get; }
}

public readonly struct ClipboardResult<TValue> where TValue : class
{
    public ClipboardResult(bool success, TValue value = null)
    {
        Success = success;
        Value = value;
    }
    public TValue Value { get; }
    public bool Success { get; }
}
