/*
 * A dialog view model for splitting a designation script (`Source`) into several new designation
 * lists. When the view appears, the split method and name format choices are loaded from the
 * toolkit settings, and they are written back when the user confirms with Yes. Changing the media
 * ID or the split method starts a throttled `Validate`. `Validate` works out how many media will
 * be created, builds sequential IDs from the starting ID and checks them against existing
 * repository media. It then fills `IdPreview`, `Message`, `Error` and `IsValid`, and Yes is
 * accepted only when a fresh validation ends with no error.
 */
using OblaRo.Collections;
using OblaRo.Comparers;
using OblaRo.Data;
using OblaRo.Extensions;
using OblaRo.Logging;
using OblaRo.Models;
using OblaRo.Services;
using OblaRo.Settings;
using OblaRo.Transcripts;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Humanizer;

namespace OblaRo.ViewModels.Designations;

[ServiceRegistration(CreationPolicy.PerDependency, typeof(ISplitDesignationListViewModel))]
public class SplitDesignationListViewModel
    : CaseScopedDialogViewModel, ISplitDesignationListViewModel
{
    private string _mediaId;
    private string _idPreview;
    private string _error;
    private string _message;
    private string _selectedNameFormatText;
    private Option<string> _selectedNameFormat;
    private Option<ScriptSplitMethod> _selectedSplitMethod;
    private bool _isValid;
    /// <summary>
    /// Filled from settings by `LoadSettings`. It may hold an extra entry for a stored format that
    /// is not among the configured ones.
    /// </summary>
    public Options<string> NameFormats { get; } = new();
    public Options<ScriptSplitMethod> SplitMethods { get; } = new();

    public SplitDesignationListViewModel(
        ICaseContext caseContext,
        ITranscriptToolkit transcriptToolkit,
        IViewModelContext viewModelContext)
        : base(caseContext, viewModelContext)
    {
        DisplayName = "Split Designation List";
        YesOkCaption = "Save Changes";
        TranscriptToolkit = transcriptToolkit;

        this.SetViewSynchronizationEnabled(NameFormats, true);
        this.SetViewSynchronizationEnabled(SplitMethods, true);
    }

    /// <summary>
    /// `Validate` is awaited directly here, not throttled, so the decision rests on the current
    /// inputs rather than on whatever a pending throttled run last reported.
    /// </summary>
    protected override async Task<bool> ValidateYesResult()
    {
        if (!await base.ValidateYesResult())
        {
            return false;
        }

        await Validate();
        if (HasError)
        {
            return false;
        }

        return true;
    }

    protected override async Task OnYesResult()
    {
        // Settings are written before `base.OnYesResult` runs.
        SaveSettings();
        await base.OnYesResult();
    }

    protected override void OnViewAppearing()
    {
        base.OnViewAppearing();
        // `Source` must be assigned before the view appears. `Validate` reports "Nothing to
        // split." when `Source` is null or has no children.
        Guard.IsNotNull(Source);
        LoadSettings();
    }

    private OblaRo.Transcripts.ITranscriptToolkit TranscriptToolkit { get; }
    public DesignationScript Source { get; set; }

    public string MediaId
    {
        get => _mediaId;
        set
        {
            // Validation is started only when the value actually changes, so assigning the same ID
            // again does nothing.
            if (!Notifier.SetProperty(ref _mediaId, value))
            {
                return;
            }

            ValidateThrottled();
        }
    }

    public string Error
    {
        get => _error;
        set
        {
            if (!Notifier.SetProperty(ref _error, value))
            {
                return;
            }

            // `HasError` is derived from `Error`, so its change notification is raised by hand
            // here. The `Message` and `IdPreview` setters do the same for `HasMessage` and
            // `HasIdPreview`.
            OnPropertyChanged(nameof(HasError));
        }
    }

    public string Message
    {
        get => _message;
        set
        {
            if (!Notifier.SetProperty(ref _message, value))
            {
                return;
            }

            OnPropertyChanged(nameof(HasMessage));
        }
    }

    public string IdPreview
    {
        get => _idPreview;
        set
        {
            if (!Notifier.SetProperty(ref _idPreview, value))
            {
                return;
            }

            OnPropertyChanged(nameof(HasIdPreview));
        }
    }

    public bool IsValid
    {
        get => _isValid;
        set => Notifier.SetProperty(ref _isValid, value);
    }

    public bool HasError => !string.IsNullOrEmpty(Error);
    public bool HasIdPreview => !string.IsNullOrEmpty(IdPreview);
    public bool HasMessage => !string.IsNullOrEmpty(Message);

    public Option<string> SelectedNameFormat
    {
        get => _selectedNameFormat;
        set => Notifier.SetProperty(ref _selectedNameFormat, value);
    }

    public string SelectedNameFormatText
    {
        get => _selectedNameFormatText;
        // Unlike the media ID and the split method, the name format does not take part in
        // validation, so changing it starts no check.
        set => Notifier.SetProperty(ref _selectedNameFormatText, value);
    }

    public Option<ScriptSplitMethod> SelectedSplitMethod
    {
        get => _selectedSplitMethod;
        set
        {
            if (!Notifier.SetProperty(ref _selectedSplitMethod, value))
            {
                return;
            }

            ValidateThrottled();
        }
    }

    /// <summary>
    /// Text the user typed takes precedence over the selected option.
    /// </summary>
    public string NameFormat => SelectedNameFormatText ?? SelectedNameFormat?.Value;
    public OblaRo.Settings.ScriptSplitMethod SplitMethod => SelectedSplitMethod?.Value ?? ScriptSplitMethod.Default;
    public string BeginMediaId => MediaId;

    private void LoadSettings()
    {
        var settings = TranscriptToolkit.Settings;

        var splitMethods = ReadOnlyArray.AsReadOnlyArray(
            Option.Create("Separate all designations", ScriptSplitMethod.SplitAll),
            Option.Create("Separate on auto-advance setting", ScriptSplitMethod.SplitOnAutoAdvance));

        SplitMethods.SetItems(splitMethods);
        // If the stored method matches neither option, the first option (`SplitAll`) is selected.
        SelectedSplitMethod = splitMethods.FirstOrDefault(m => m.Value == settings.DesignationScriptSplitMethod) ?? splitMethods[0];

        var nameFormats = settings.DesignationScriptSplitNameFormats.ToList();
        // The match ignores case and tolerates null entries through `f?.Value`.
        var preset = nameFormats.FirstOrDefault(f => string.Equals(f?.Value, settings.DesignationScriptSplitNameFormat, StringComparison.OrdinalIgnoreCase));
        // A stored format that is not among the configured formats is appended as its own option
        // so it can still be shown as selected. A null stored format becomes an empty-string
        // option.
        if (preset is null)
        {
            preset = Option.Create(settings.DesignationScriptSplitNameFormat ?? string.Empty);
            nameFormats.Add(preset);
        }

        SelectedNameFormat = preset;
        NameFormats.SetItems(nameFormats.AsReadOnlyArray());
    }

    private void SaveSettings()
    {
        var settings = TranscriptToolkit.Settings;
        // With nothing selected, the stored values are kept unchanged. The name format follows the
        // same typed-text-first order as `NameFormat`.
        settings.DesignationScriptSplitMethod = SelectedSplitMethod?.Value ?? settings.DesignationScriptSplitMethod;
        settings.DesignationScriptSplitNameFormat = SelectedNameFormatText ?? SelectedNameFormat?.Value ?? settings.DesignationScriptSplitNameFormat;
    }

    private void ValidateThrottled()
    {
        // `IsValid` is cleared at once, so the inputs count as invalid while the throttled check
        // is still pending. Faults from that task are passed to `HandleFaulted` with
        // `LogAspect.Ui`.
        IsValid = false;
        Notifier.InvokeThrottled(() => Validate()).HandleFaulted(LogAspect.Ui);
    }

    private async Task Validate()
    {
        var id = BarcodeHelper.CleanBarcode(MediaId, false, true);
        // All outputs are reset before the checks. On each early return only `Error` is set, so
        // `IsValid` stays false and `IdPreview` stays null.
        IdPreview = null;
        Message = "Checking media IDs...";
        Error = null;
        IsValid = false;

        if (id is null || !BarcodeHelper.IsValidId(id))
        {
            Message = null;
            Error = "Invalid media ID.";
            return;
        }

        var splitMethod = SelectedSplitMethod?.Value;
        if (!splitMethod.HasValue)
        {
            Message = null;
            Error = "No split method specified.";
            return;
        }

        if (Source is null || Source.ChildCount == 0)
        {
            Message = null;
            Error = "Nothing to split.";
            return;
        }

        // The read context lives until the method returns and is also used to load children and to
        // query existing media.
        using var repositoryContext = await CaseContext.Repository.OpenRead();

        // LOGIC for the number of new media that will be created...

        var createCount = Source.ChildCount;

        // For `SplitAll`, the count is simply `ChildCount`, and children are loaded only for the
        // auto-advance method.
        if (splitMethod == ScriptSplitMethod.SplitOnAutoAdvance)
        {
            await Source.LoadChildren(repositoryContext);

            // The number of entities that will be created will depend on the split method but will basically be the number of childen.
            // Except that if the last designation has an active auto-advance, we need one extra media entity.

            createCount = Source.Children.ReadOnly.Count(c => !c.GetAttributes().IsAutoAdvance);

            // Example: five children with auto-advance flags [no, yes, no, yes, yes] give 2
            // children without auto-advance. Because the last child auto-advances, one more is
            // added, for 3.
            var lastDesignationScene = Source.Children.ReadOnly.LastOrDefault();
            createCount += lastDesignationScene?.GetAttributes().IsAutoAdvance == true ? 1 : 0;
        }

        // LOGIC for the actual GENERATATION of IDs, based on the given beginning ID...

        var begin = id;
        var beginIndex = 1L;
        // When the ID ends in an integer, numbering continues from it as a prefix plus index.
        // Otherwise the whole ID is the prefix and numbering starts at 1, so "DEP" yields DEP1,
        // DEP2 and so on.
        if (BarcodeHelper.TryGetLastInteger(id, out var prefix, out var index))
        {
            begin = prefix;
            beginIndex = index;
        }

        var range = new RecordRange(
            new L1BarcodeBeginsWithFilter(begin));

        // Every medium whose barcode begins with the prefix is fetched in one query, and each
        // generated ID is then compared in memory using `IdComparer.Default`.
        var existing = await repositoryContext.Select<IL1Media>(range);

        var idPreview = new List<string>();

        for (var i = 0; i < createCount; i++)
        {
            id = $"{begin}{beginIndex + i}";
            // The first conflicting ID ends validation with an error, and no preview is shown.
            if (existing.FirstOrDefault(m => IdComparer.Default.Equals(m.Id, id)) is not null)
            {
                Error = "The entered starting ID conflicts with existing media.";
                Message = null;
                return;
            }

            // TIP: For longer lists, we show the first two and last one only...
            if (i < 2 || (i == createCount - 1))
            {
                idPreview.Add(id);
            }
        }

        // Example: with `createCount` 5, only indices 0, 1 and 4 were collected, which gives "A1,
        // A2, ... A5". With 3 or fewer, every collected ID is joined.
        if (createCount > 3)
        {
            IdPreview = $"{string.Join(", ", idPreview.Take(2))}, ... {idPreview.Last()}";
        }
        else
        {
            IdPreview = string.Join(", ", idPreview);
        }

        // `ShowQuantityAs.None` makes Humanizer return only "list" or "lists" to suit the count,
        // for example "3 new designation lists will be created".
        Message = $"{createCount} new designation {"list".ToQuantity(createCount, ShowQuantityAs.None)} will be created";
        Error = null;
        // `IsValid` becomes true only here, after every check and every generated ID has passed.
        IsValid = true;
    }
}
