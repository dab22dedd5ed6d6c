/*
 * Backs the dialog that fills Bates numbers over selected case records. When the view appears, it
 * loads the last-used assignment mode and options from the media-bar settings. It then builds a
 * preview of up to five record IDs and picks captions by whether the records are notebooks, media
 * or a mix. Validation rejects a blank first Bates number, and the yes result writes the chosen
 * options back to settings. The three IsAssignTo flags act as radio-button views over the single
 * AssignTo value.
 */
using OblaRo.Collections;

using OblaRo.Models;
using OblaRo.Services;

namespace OblaRo.ViewModels;

[ServiceRegistration(CreationPolicy.PerDependency, typeof(IAddBatesNumbersViewModel))]
public class AddBatesNumbersViewModel : DialogViewModelBase, IAddBatesNumbersViewModel
{
    public AddBatesNumbersViewModel(IBatesNumberingService batesService, IViewModelContext viewModelContext) : base(viewModelContext)
    {
        DisplayName = "Fill Bates Numbers";
        BatesService = batesService;
    }

    private IReadOnlyArray<ICaseRecord>? _records;
    private string? _mediaIds;
    private string? _mediaIdCaption;
    private string? _firstBatesNumber;
    private string? _firstMediaTypeCaption;
    private AssignBatesNumbersTo _assignTo;
    private string? _error;
    private bool _skipExistingBatesNumbers;
    private bool _warnIfConflicts;
    private bool _hasNotebooks;
    private string? _selectedRecordsCaption;

    /// <summary>
    /// A blank or whitespace-only number sets Error and fails without consulting the base;
    /// otherwise the base decides.
    /// </summary>
    protected override Task<bool> ValidateYesResult()
    {
        if (string.IsNullOrWhiteSpace(FirstBatesNumber))
        {
            Error = "First Bates number is not valid.";
            return Task.FromResult(false);
        }

        return base.ValidateYesResult();
    }

    protected override async Task OnYesResult()
    {
        await base.OnYesResult();

        // Only the mode and the two flags are saved; the first Bates number itself is not kept.
        var appSettings = AppSettings.MediaBar;
        appSettings.FillBatesAssignNumbersTo = AssignTo;
        appSettings.FillBatesSkipExistingBatesNumbers = SkipExistingBatesNumbers;
        appSettings.FillBatesWarnIfConflicts = WarnIfConflicts;
    }

    protected override void OnViewAppearing()
    {
        base.OnViewAppearing();

        var appSettings = AppSettings.MediaBar;
        AssignTo = appSettings.FillBatesAssignNumbersTo;
        SkipExistingBatesNumbers = appSettings.FillBatesSkipExistingBatesNumbers;
        WarnIfConflicts = appSettings.FillBatesWarnIfConflicts;

        var records = Records;
        const int maxIdsToPeek = 5;
        // Records is dereferenced without a check, so it must be set before the view appears. Each
        // entry is a media barcode, a notebook name, or empty text.
        var ids = string.Join(", ", records!.Take(maxIdsToPeek).Select(r => (r as IL2Media)?.Barcode ?? (r as Notebook)?.Name ?? string.Empty));

        // With 7 records, 7 - 5 = 2, so the preview ends with ", and 2 more"; N0 adds group
        // separators for large counts.
        if (records != null && records.Count > maxIdsToPeek)
            ids += $", and {records.Count - maxIdsToPeek:N0} more";

        MediaIds = ids;

        var notebooks = records is not null ? records.ToReadOnlyWhereOfType<Notebook>() : ReadOnlyArray<Notebook>.Empty;
        var areAllNotebooks = notebooks.Count == records?.Count;
        // This is true whenever no notebook has a null Attachment, including when there are no
        // notebooks. HasNotebooks is therefore set only when some notebook lacks one.
        var areAllMedia = !notebooks.Any(n => n.Attachment == null);

        HasNotebooks = !areAllMedia;
        FirstMediaTypeCaption = "pages";
        SelectedRecordsCaption = HasNotebooks ? "Exhibits in selected notebooks only" : "Selected exhibits only";

        // Notebook captions win when every record is a notebook, even though areAllMedia may also
        // be true. Records with no notebooks get "Media ID" or "Media IDs", and anything else gets
        // the combined caption.
        if (areAllNotebooks)
            MediaIdCaption = records?.Count == 1 ? "Notebook" : "Notebooks";
        else if (areAllMedia)
            MediaIdCaption = records?.Count == 1 ? "Media ID" : "Media IDs";
        else
            MediaIdCaption = "Media/Notebooks";
    }

    protected IBatesNumberingService BatesService { get; }

    public AssignBatesNumbersTo AssignTo
    {
        get => _assignTo;
        set
        {
            // SetProperty returns false for an unchanged value, so the three derived flags are
            // re-announced only on a real change.
            if (!Notifier.SetProperty(ref _assignTo, value)) return;
            OnPropertyChanged(nameof(IsAssignToSelectedRecords));
            OnPropertyChanged(nameof(IsAssignToFirstRecordAndSiblingsAfter));
            OnPropertyChanged(nameof(IsAssignToFirstRecordAndAllAfter));
            OnPropertyChanged();
        }
    }

    public bool IsAssignToSelectedRecords
    {
        get => AssignTo == AssignBatesNumbersTo.SelectedRecords;
        set
        {
            // Setting false is ignored: a radio group clears the old option by selecting another,
            // and AssignTo then notifies all three flags.
            if (value)
                AssignTo = AssignBatesNumbersTo.SelectedRecords;
        }
    }

    public bool IsAssignToFirstRecordAndSiblingsAfter
    {
        get => AssignTo == AssignBatesNumbersTo.FirstRecordAndSiblingsAfter;
        set
        {
            if (value)
                AssignTo = AssignBatesNumbersTo.FirstRecordAndSiblingsAfter;
        }
    }

    public bool IsAssignToFirstRecordAndAllAfter
    {
        get => AssignTo == AssignBatesNumbersTo.FirstRecordAndAllAfter;
        set
        {
            if (value)
                AssignTo = AssignBatesNumbersTo.FirstRecordAndAllAfter;
        }
    }

    public string? FirstBatesNumber
    {
        get => _firstBatesNumber;
        set => Notifier.SetProperty(ref _firstBatesNumber, value);
    }

    /// <summary>
    /// Null when Records is null or holds no media record; the parent variant is also null when the
    /// first child has no parent.
    /// </summary>
    public string? FirstMediaId => Records?.OfType<IMediaRecord>().FirstOrDefault()?.Barcode;

    public string? FirstParentMediaId => Records?.OfType<IChildMediaRecord>().FirstOrDefault()?.Parent?.Barcode;

    public string? FirstMediaTypeCaption
    {
        get => _firstMediaTypeCaption;
        set => Notifier.SetProperty(ref _firstMediaTypeCaption, value);
    }

    public string? MediaIdCaption
    {
        get => _mediaIdCaption;
        set => Notifier.SetProperty(ref _mediaIdCaption, value);
    }

    public string? MediaIds
    {
        get => _mediaIds;
        set => Notifier.SetProperty(ref _mediaIds, value);
    }

    public string? SelectedRecordsCaption
    {
        get => _selectedRecordsCaption;
        set => Notifier.SetProperty(ref _selectedRecordsCaption, value);
    }

    public IReadOnlyArray<ICaseRecord>? Records
    {
        get => _records;
        set => Notifier.SetProperty(ref _records, value);
    }

    public string? Error
    {
        get => _error;
        set
        {
            // HasError is derived from Error, so it is re-notified only when Error actually
            // changes.
            if (!Notifier.SetProperty(ref _error, value)) return;
            OnPropertyChanged(nameof(HasError));
            OnPropertyChanged();
        }
    }

    public bool SkipExistingBatesNumbers
    {
        get => _skipExistingBatesNumbers;
        set => Notifier.SetProperty(ref _skipExistingBatesNumbers, value);
    }

    public bool WarnIfConflicts
    {
        get => _warnIfConflicts;
        set => Notifier.SetProperty(ref _warnIfConflicts, value);
    }

    public bool HasError => !string.IsNullOrWhiteSpace(Error);
    public bool HasNotebooks { get => _hasNotebooks; set => Notifier.SetProperty(ref _hasNotebooks, value); }
}
