/*
 * Collects transcript details for a dialog, either for a deposition (deponent first and last name
 * plus a date) or for a non-deposition transcript (a name, with the date optional), and exposes
 * validity flags a view can bind to. One shared date text serves both modes. Writing DateText
 * parses it into Date, which updates DatePreview. The mode-specific text and preview properties
 * then show or hide that shared value according to IsNonDepoTranscript. Each setter raises
 * notifications for the computed properties that depend on it, so the flags refresh as fields are
 * edited.
 */
using OblaRo.Extensions;
using OblaRo.Transcripts;

namespace OblaRo.ViewModels.Designations;

[ServiceRegistration(CreationPolicy.PerDependency, typeof(IEditTranscriptInfoViewModel))]
public class EditTranscriptInfoViewModel : DialogViewModelBase, IEditTranscriptInfoViewModel
{
    public EditTranscriptInfoViewModel(IViewModelContext viewModelContext) : base(viewModelContext)
    {
        // DatePreview starts as "(optional)", the same text the Date setter shows when there is no
        // date and no date text.
        DisplayName = "Transcript Information";
        YesOkCaption = "OK";
        DatePreview = "(optional)";
    }

    /// <summary>
    /// OK is accepted only when the base validation passes and IsValid holds; a failing base check
    /// returns before IsValid is read.
    /// </summary>
    protected override async Task<bool> ValidateYesResult()
    {
        if (!await base.ValidateYesResult()) return false;
        return IsValid;
    }

    public bool HasValidDeponentName =>
        IsNonDepoTranscript || (!string.IsNullOrWhiteSpace(DeponentFirstName)
        && !string.IsNullOrWhiteSpace(DeponentLastName));

    public bool HasValidDepositionDate =>
        IsNonDepoTranscript || Date != DateTime.MinValue;

    public bool HasValidNonDepoTranscriptName => !IsNonDepoTranscript || !string.IsNullOrWhiteSpace(NonDepoTranscriptName);

    public bool HasValidNonDepoTranscriptDate =>
        !IsNonDepoTranscript || Date != DateTime.MinValue;

    /// <summary>
    /// In non-deposition mode only the name is checked; HasValidNonDepoTranscriptDate feeds just
    /// the non-deposition preview, not this flag.
    /// </summary>
    public bool IsValid =>
        (!IsNonDepoTranscript && HasValidDeponentName && HasValidDepositionDate) ||
        (IsNonDepoTranscript && HasValidNonDepoTranscriptName);

    private bool _isNonDepoTranscript;
    public bool IsNonDepoTranscript
    {
        get => _isNonDepoTranscript;
        set
        {
            // SetProperty returns false when the value is unchanged, so nothing below runs and no
            // notifications are raised.
            if (!Notifier.SetProperty(ref _isNonDepoTranscript, value)) return;

            // Entering non-deposition mode with a blank name seeds it from the deponent names
            // joined by TranscriptToolkit.JoinName; if both names are blank the result is blank
            // and "Other Transcript" is used instead.
            if (value && string.IsNullOrWhiteSpace(NonDepoTranscriptName))
            {
                var jointName = TranscriptToolkit.JoinName(DeponentFirstName, DeponentLastName, true);
                if (string.IsNullOrWhiteSpace(jointName))
                    jointName = "Other Transcript";
                NonDepoTranscriptName = jointName;
            }

            // A mode change alters every mode-dependent flag, preview and date text, so all of
            // them are re-announced.
            OnPropertyChanged(nameof(HasValidDeponentName));
            OnPropertyChanged(nameof(HasValidNonDepoTranscriptName));
            OnPropertyChanged(nameof(HasValidDepositionDate));
            OnPropertyChanged(nameof(HasValidNonDepoTranscriptDate));
            OnPropertyChanged(nameof(DepositionDatePreview));
            OnPropertyChanged(nameof(NonDepoTranscriptDatePreview));
            OnPropertyChanged(nameof(DepositionDateText));
            OnPropertyChanged(nameof(NonDepoTranscriptDateText));
            OnPropertyChanged(nameof(IsValid));
            OnPropertyChanged(nameof(IsNonDepoTranscript));
        }
    }

    private string? _path;
    public string? Path
    {
        get => _path;
        set => Notifier.SetProperty(ref _path, value, nameof(Path));
    }

    private bool _canEditFormat;
    public bool CanEditFormat
    {
        get => _canEditFormat;
        set => Notifier.SetProperty(ref _canEditFormat, value, nameof(CanEditFormat));
    }

    private int _linesPerPage;
    public int LinesPerPage
    {
        get => _linesPerPage;
        set => Notifier.SetProperty(ref _linesPerPage, value, nameof(LinesPerPage));
    }

    private int _maxLineLength;
    public int MaxLineLength
    {
        get => _maxLineLength;
        set => Notifier.SetProperty(ref _maxLineLength, value, nameof(MaxLineLength));
    }

    private string? _deponentFirstName;
    public string? DeponentFirstName
    {
        get => _deponentFirstName;
        set
        {
            if (!Notifier.SetProperty(ref _deponentFirstName, value, nameof(DeponentFirstName))) return;

            OnPropertyChanged(nameof(HasValidDeponentName));
            OnPropertyChanged(nameof(IsValid));
            OnPropertyChanged(nameof(DeponentFirstName));
        }
    }

    private string? _deponentLastName;
    public string? DeponentLastName
    {
        get => _deponentLastName;
        set
        {
            if (!Notifier.SetProperty(ref _deponentLastName, value, nameof(DeponentLastName))) return;

            OnPropertyChanged(nameof(HasValidDeponentName));
            OnPropertyChanged(nameof(IsValid));
            OnPropertyChanged(nameof(DeponentLastName));
        }
    }

    private string? _nonDepoTranscriptName;
    public string? NonDepoTranscriptName
    {
        get => _nonDepoTranscriptName;
        set
        {
            if (!Notifier.SetProperty(ref _nonDepoTranscriptName, value, nameof(NonDepoTranscriptName))) return;

            OnPropertyChanged(nameof(HasValidNonDepoTranscriptName));
            OnPropertyChanged(nameof(IsValid));
            OnPropertyChanged(nameof(NonDepoTranscriptName));
        }
    }

    private string? _dateText;
    public string? DateText
    {
        get => _dateText;
        set
        {
            if (!Notifier.SetProperty(ref _dateText, value, nameof(DateText))) return;

            // _dateText is already stored at this point, so Date's setter sees the new text when
            // it picks a preview. Text that does not parse sets Date to null.
            if (TranscriptToolkit.TryParseTranscriptDate(value, out var result))
                Date = result;
            else
                Date = null;
            
            OnPropertyChanged(nameof(HasValidDepositionDate));
            OnPropertyChanged(nameof(HasValidNonDepoTranscriptDate));
            OnPropertyChanged(nameof(IsValid));
            OnPropertyChanged(nameof(DateText));
        }
    }

    private string? _datePreview;
    public string? DatePreview
    {
        get => _datePreview;
        set
        {
            if (!Notifier.SetProperty(ref _datePreview, value)) return;

            OnPropertyChanged(nameof(DepositionDatePreview));
            OnPropertyChanged(nameof(NonDepoTranscriptDatePreview));
            OnPropertyChanged(nameof(DatePreview));
        }
    }
    
    private DateTime? _date;
    public DateTime? Date
    {
        get => _date;
        set
        {
            // The preview is chosen before the equality check, so it still updates when Date stays
            // null. For example, changing the text from "" to "abc" keeps Date null but switches
            // the preview from "(optional)" to "No date".
            if (!value.HasValue)
            {
                if (string.IsNullOrWhiteSpace(DateText))
                    DatePreview = "(optional)";
                else
                    DatePreview = "No date";
            }

            if (!Notifier.SetProperty(ref _date, value)) return;

            if (value.HasValue)
            {
                // When Date is set directly and there is no text, the text is filled from the
                // date. This re-enters the DateText setter, which parses the text back into Date.
                if (string.IsNullOrWhiteSpace(DateText)) DateText = value.ToTranscriptDateTimeString();
                DatePreview = value.ToTranscriptDateTimeString(true);
            }

            OnPropertyChanged(nameof(DepositionDatePreview));
            OnPropertyChanged(nameof(NonDepoTranscriptDatePreview));
            OnPropertyChanged(nameof(Date));
        }
    }

    /// <summary>
    /// Returns null to hide the preview outside deposition mode or when the date check fails;
    /// otherwise it shows the shared DatePreview.
    /// </summary>
    public string? DepositionDatePreview => 
        IsNonDepoTranscript || !HasValidDepositionDate ? null : DatePreview;
    
    public string? NonDepoTranscriptDatePreview =>
        !IsNonDepoTranscript || !HasValidNonDepoTranscriptDate ? null : DatePreview;

    /// <summary>
    /// This is a deposition-only view of the shared DateText. It reads null in non-deposition mode,
    /// and writes made in that mode are ignored.
    /// </summary>
    public string? DepositionDateText
    {
        get => IsNonDepoTranscript ? null : DateText;
        set { if (!IsNonDepoTranscript) DateText = value; }
    }

    /// <summary>
    /// This mirrors DepositionDateText for non-deposition mode, so only the active mode's date
    /// field can change the shared text.
    /// </summary>
    public string? NonDepoTranscriptDateText
    {
        get => !IsNonDepoTranscript ? null : DateText;
        set { if (IsNonDepoTranscript) DateText = value; }
    }
}
