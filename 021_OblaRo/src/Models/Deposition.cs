using System.Globalization;
using OblaRo.Data;
using OblaRo.Media;

namespace OblaRo.Models;

/// <summary>
/// A deposition: its video segments (children) and its transcript.
/// </summary>
public class Deposition : L1MediaWithFile<Deposition, DepositionAttributes, DepositionSegment>, IHasTranscript, IAudiovisualRecord
{
    private Transcript? _transcript;

    public Deposition(IDataContext dataContext)
        : base(MediaType.Deposition, dataContext)
    {
    }

    /// <summary>
    /// The transcript of the deposition, stored in the Transcripts table under this record's key.
    /// </summary>
    public Transcript? Transcript
    {
        get => _transcript;
        set
        {
            if (!Notifier.SetProperty(ref _transcript, value, out var oldValue))
                return;

            if (oldValue is not null)
                UnbindAssociatedRecord(oldValue);

            if (value is not null)
            {
                if (AutoId > 0)
                    value.L1Id = AutoId;
                BindAssociatedRecord(value);
            }

            OnPropertyChanged(nameof(Transcript));
        }
    }

    Transcript IHasTranscript.Transcript
    {
        get => Transcript!;
        set => Transcript = value;
    }

    public Transcript CreateTranscript() => new(DataContext) { L1Id = AutoId };

    /// <summary>
    /// Keeps the transcript's L1Id in step when the deposition gets its key.
    /// </summary>
    protected override void OnPrimaryKeyChanged(int value, int previousValue)
    {
        base.OnPrimaryKeyChanged(value, previousValue);
        if (Transcript is { } transcript && value > 0)
            transcript.L1Id = value;
    }

    /// <summary>
    /// The id of a deposition from its deponent and when it was taken, e.g. "Smith, John 2021-03-04 10:30".
    /// </summary>
    public static string FormatId(string? firstName, string? lastName, string? date, string? time)
    {
        var name = string.Join(", ", new[] { lastName, firstName }.Where(n => !string.IsNullOrWhiteSpace(n)).Select(n => n!.Trim()));
        var when = string.Join(" ", new[] { FormatDate(date), time }.Where(n => !string.IsNullOrWhiteSpace(n)).Select(n => n!.Trim()));
        return string.Join(" ", new[] { name, when }.Where(n => n.Length > 0));
    }

    private static string? FormatDate(string? date)
        => DateTime.TryParse(date, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) ? d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : date;
}
