/*
 * Backs a dialog that produces a designation report, a transcript report or both for the current
 * records. OnViewAppearing fills the two option lists and resets both settings objects to
 * defaults. It then copies fields from InitialSettings into the flat editable properties, turning
 * on only the report kind that matches its type, and takes the report type and overlap priority
 * from the application settings. On confirmation, OnYesResult writes the properties back into each
 * enabled settings object and copies the one matching InitialSettings into DialogSettings.
 * OutputSettings bundles the enabled settings objects into one combined request, and
 * OnRecordsChanged refreshes the ID text, its label and HasMultipleOutputs.
 */
using System.ComponentModel;
using Autofac;
using Humanizer;
using OblaRo.Collections;
using OblaRo.Models;
using OblaRo.Settings;
using Deposition = OblaRo.Models.Deposition;
using OblaRo.Data;
using OblaRo.IO;

namespace OblaRo.ViewModels.Reporting;

using static Services.NavigationServiceExtensions;

[ServiceRegistration<IDesignationsReportViewModel>(CreationPolicy.PerDependency)]
public class DesignationsReportViewModel : ReportViewModelBase<ReportTypeSettings>, IDesignationsReportViewModel
{
    #region Fields

    /// <summary>
    /// Null until OnViewAppearing picks a value; OnYesResult falls back to
    /// TranscriptReportType.Standard while it is null.
    /// </summary>
    private Option<TranscriptReportType>? _selectedTranscriptReportType;
    /// <summary>
    /// Null until OnViewAppearing picks a value; OnYesResult falls back to
    /// TranscriptReportDesignationOverlapPriority.Default while it is null.
    /// </summary>
    private Option<TranscriptReportDesignationOverlapPriority>? _selectedDesignationOverlapPriority;

    private bool _includeTranscriptReport;
    private bool _includeDesignationReport;
    private bool _showInFilesystem;
    private bool _isSingleFileOutput;
    private bool _showInViewer;
    private bool _highlightTranscriptText;
    private bool _printColorKey;
    /// <summary>
    /// Set only when InitialSettings is one of the two settings types, so it can still be null;
    /// HasCoverSubtitle tolerates that.
    /// </summary>
    private string _coverSubtitle = null!;
    private bool _includeCoverPage;
    private bool _includeDateOnCover;
    private bool _numberPagesPerReport;
    /// <summary>
    /// Derived state, recomputed by OnOutputsChanged rather than set from the view.
    /// </summary>
    private bool _hasMultipleOutputs;
    /// <summary>
    /// Text built by GetIds from the media found for the current records.
    /// </summary>
    private string _ids = null!;
    private string _idsLabel = null!;
    private bool _confirmBeforeOverwrite;
    private bool _includeLinks;
    private bool _showEditedLineLabels;
    private bool _isFirstPageFull;
    private bool _useLegacyStyle;
    private bool _showOnlyPageLines;

    #endregion
    #region Constructors

    public DesignationsReportViewModel(ICaseContext caseContext, IViewModelContext viewModelContext)
        : base(caseContext, viewModelContext)
    {
        // Caption for the confirm button.
        YesOkCaption = "Create Report";
    }

    #endregion
    #region Methods

    /// <summary>
    /// Chooses the dialog title from the runtime type of DialogSettings; for any other type the
    /// current DisplayName is left unchanged.
    /// </summary>
    protected void UpdateOptions()
    {
        switch (DialogSettings)
        {
            case OblaRo.Settings.DesignationReportSettings:
                DisplayName = "Create Designation Report";
                break;
            case OblaRo.Settings.TranscriptReportSettings:
                DisplayName = "Create Transcript Report";
                break;
        }
    }

    protected override async Task OnYesResult()
    {
        if (IncludeTranscriptReport)
        {
            var transcriptReportSettings = TranscriptReportSettings;
            // A missing selection maps to the full-page report type.
            transcriptReportSettings.ReportType = SelectedTranscriptReportType?.Value ?? TranscriptReportType.Standard;
            transcriptReportSettings.ShowInFilesystem = ShowInFilesystem;
            transcriptReportSettings.IsSingleFileOutput = IsSingleFileOutput;
            transcriptReportSettings.NumberPagesPerReport = NumberPagesPerReport;
            transcriptReportSettings.ShowInViewer = ShowInViewer;
            transcriptReportSettings.PrintColorKey = PrintColorKey;
            transcriptReportSettings.CoverSubtitle = CoverSubtitle;
            transcriptReportSettings.IncludeCoverPage = IncludeCoverPage;
            transcriptReportSettings.IncludeDateOnCover = IncludeDateOnCover;
            transcriptReportSettings.HighlightTranscriptText = HighlightTranscriptText;
            transcriptReportSettings.ConfirmBeforeOverwrite = ConfirmBeforeOverwrite;
            // SelectedFilenameFormat comes from the base class; IdName is used when nothing is
            // selected.
            transcriptReportSettings.FilenameFormat = SelectedFilenameFormat?.Value ?? FilenameFormat.IdName;
            transcriptReportSettings.IsFirstPageFull = IsFirstPageFull;
            // The boolean maps onto the two ReportStyle values: true gives Legacy, false gives
            // Standard.
            transcriptReportSettings.Style = UseLegacyStyle ? ReportStyle.Legacy : ReportStyle.Standard;
            // Highlighting, first-page layout and overlap priority are written only to the
            // transcript settings.
            transcriptReportSettings.DesignationOverlapPriority = SelectedDesignationOverlapPriority?.Value ?? TranscriptReportDesignationOverlapPriority.Default;
        }

        // Links, edited-line labels and page-lines-only are written only to the designation
        // settings.
        if (IncludeDesignationReport)
        {
            var designationReportSettings = DesignationReportSettings;
            designationReportSettings.ShowInFilesystem = ShowInFilesystem;
            designationReportSettings.IsSingleFileOutput = IsSingleFileOutput;
            designationReportSettings.NumberPagesPerReport = NumberPagesPerReport;
            designationReportSettings.ShowInViewer = ShowInViewer;
            designationReportSettings.PrintColorKey = PrintColorKey;
            designationReportSettings.CoverSubtitle = CoverSubtitle;
            designationReportSettings.IncludeCoverPage = IncludeCoverPage;
            designationReportSettings.IncludeDateOnCover = IncludeDateOnCover;
            designationReportSettings.ConfirmBeforeOverwrite = ConfirmBeforeOverwrite;
            designationReportSettings.FilenameFormat = SelectedFilenameFormat?.Value ?? FilenameFormat.IdName;
            designationReportSettings.IncludeLinks = IncludeLinks;
            designationReportSettings.ShowEditedLineLabels = ShowEditedLineLabels;
            designationReportSettings.Style = UseLegacyStyle ? ReportStyle.Legacy : ReportStyle.Standard;
            designationReportSettings.ShowOnlyPageLines = ShowOnlyPageLines;
        }

        // Matches only a non-null DialogSettings and binds it to outputSettings.
        if (DialogSettings is { } outputSettings)
        {
            // Switches on InitialSettings, not DialogSettings, so the settings object copied out
            // is the kind the dialog was opened with; for any other type nothing is copied.
            switch (InitialSettings)
            {
                case OblaRo.Settings.DesignationReportSettings:
                    DesignationReportSettings.CopyTo(outputSettings, true);
                    break;
                case OblaRo.Settings.TranscriptReportSettings:
                    TranscriptReportSettings.CopyTo(outputSettings, true);
                    break;
            }
        }

        // Runs only after both settings objects and DialogSettings have been updated.
        await base.OnYesResult();
    }

    protected override async Task<bool> ValidateYesResult()
    {
        if (!IncludeDesignationReport && !IncludeTranscriptReport)
        {
            // Blocks confirmation when both report kinds are off, before any base validation runs.
            await NavigationService.ShowWarningDialog("Please choose at least one report type.", "Error");
            return false;
        }

        return await base.ValidateYesResult();
    }

    protected override void OnViewAppearing()
    {
        base.OnViewAppearing();

        // The option lists are rebuilt each time the view appears.
        TranscriptReportTypes.SetItems([
            Option.Create("Full page", TranscriptReportType.Standard),
            Option.Create("Condensed - Horizontal", TranscriptReportType.Condensed),
            Option.Create("Condensed - Vertical", TranscriptReportType.CondensedVertical)]);

        DesignationOverlapPriorities.SetItems([
            Option.Create("Use designation list order", TranscriptReportDesignationOverlapPriority.SceneDisplayOrder),
            Option.Create("Use highlighter order", TranscriptReportDesignationOverlapPriority.HighlighterId)]);

        // Both objects are reset so that the kind not matched by InitialSettings holds defaults.
        DesignationReportSettings.SetDefaults();
        TranscriptReportSettings.SetDefaults();

        // Each case turns on only its own report kind. Fields that belong to the other kind, such
        // as IncludeLinks in the transcript case, are not touched and keep their current values.
        // Setting the Include flags also runs OnOutputsChanged.
        switch (InitialSettings)
        {
            case DesignationReportSettings designationReportSettings:
                IncludeTranscriptReport = false;
                IncludeDesignationReport = true;
                ShowInFilesystem = designationReportSettings.ShowInFilesystem;
                IsSingleFileOutput = designationReportSettings.IsSingleFileOutput;
                NumberPagesPerReport = designationReportSettings.NumberPagesPerReport;
                ShowInViewer = designationReportSettings.ShowInViewer;
                PrintColorKey = designationReportSettings.PrintColorKey;
                CoverSubtitle = designationReportSettings.CoverSubtitle;
                IncludeCoverPage = designationReportSettings.IncludeCoverPage;
                IncludeDateOnCover = designationReportSettings.IncludeDateOnCover;
                ConfirmBeforeOverwrite = designationReportSettings.ConfirmBeforeOverwrite;
                IncludeLinks = designationReportSettings.IncludeLinks;
                ShowEditedLineLabels = designationReportSettings.ShowEditedLineLabels;
                UseLegacyStyle = designationReportSettings.Style == ReportStyle.Legacy;
                ShowOnlyPageLines = designationReportSettings.ShowOnlyPageLines;
                break;
            case TranscriptReportSettings transcriptReportSettings:
                IncludeTranscriptReport = true;
                IncludeDesignationReport = false;
                ShowInFilesystem = transcriptReportSettings.ShowInFilesystem;
                IsSingleFileOutput = transcriptReportSettings.IsSingleFileOutput;
                NumberPagesPerReport = transcriptReportSettings.NumberPagesPerReport;
                ShowInViewer = transcriptReportSettings.ShowInViewer;
                PrintColorKey = transcriptReportSettings.PrintColorKey;
                CoverSubtitle = transcriptReportSettings.CoverSubtitle;
                IncludeCoverPage = transcriptReportSettings.IncludeCoverPage;
                IncludeDateOnCover = transcriptReportSettings.IncludeDateOnCover;
                HighlightTranscriptText = transcriptReportSettings.HighlightTranscriptText;
                ConfirmBeforeOverwrite = transcriptReportSettings.ConfirmBeforeOverwrite;
                IsFirstPageFull = transcriptReportSettings.IsFirstPageFull;
                UseLegacyStyle = transcriptReportSettings.Style == ReportStyle.Legacy;
                break;
        }

        // The selection comes from the application-wide transcript settings, not from
        // InitialSettings. A stored CondensedVertical selects the third option; a value with no
        // matching option falls back to the first one, "Full page".
        var selReportType = AppSettings.Reporting.TranscriptReportSettings.ReportType;
        SelectedTranscriptReportType =
            TranscriptReportTypes.FirstOrDefault(r => r?.Value == selReportType) ??
            TranscriptReportTypes.FirstOrDefault();
        var selOverlapPriority = AppSettings.Reporting.TranscriptReportSettings.DesignationOverlapPriority;
        SelectedDesignationOverlapPriority =
            DesignationOverlapPriorities.FirstOrDefault(r => r?.Value == selOverlapPriority) ??
            DesignationOverlapPriorities.FirstOrDefault();

        // The title is set last, after the settings have been loaded.
        UpdateOptions();
    }

    /// <summary>
    /// Null collections count as zero. For example, one script, no depositions and one report kind
    /// gives 1 and false; the same single script with both report kinds gives true.
    /// </summary>
    protected void OnOutputsChanged()
    {
        var scriptsCount = Scripts?.Count ?? 0;
        var depositionsCount = Depositions?.Count ?? 0;
        HasMultipleOutputs = scriptsCount + depositionsCount > 1 || (IncludeTranscriptReport && IncludeDesignationReport);
    }

    protected override async Task OnRecordsChanged()
    {
        // The base update runs first, so Records and the HasScripts/HasDepositions flags read
        // below reflect the new selection.
        await base.OnRecordsChanged();

        IReadOnlyArray<IL1Media> media;
        // The repository is opened for reading only while media is looked up and is disposed
        // before the ID text is built.
        using (var repo = await CaseContext.Repository.OpenRead())
        {
            media = await FindMedia<IScriptRecord, Deposition>(Records, repo);
        }
        Ids = GetIds(media);

        // Scripts and depositions together give "ID", scripts alone give "Designation List", and
        // otherwise "Transcript".
        var typeLabel = HasScripts && HasDepositions ? "ID" : HasScripts ? "Designation List" : "Transcript";
        // The label is plural only for more than one media item, for example "Designation Lists";
        // zero or one keeps it singular.
        IdsLabel = media.Count > 1 ? typeLabel.Pluralize() : typeLabel;

        // Output count and title are refreshed after the record change.
        OnOutputsChanged();
        UpdateOptions();
    }

    #endregion
    #region Properties

    /// <summary>
    /// Filled in OnViewAppearing with three entries.
    /// </summary>
    public Options<TranscriptReportType> TranscriptReportTypes { get; } = [];

    /// <summary>
    /// Filled in OnViewAppearing with two entries.
    /// </summary>
    public Options<TranscriptReportDesignationOverlapPriority> DesignationOverlapPriorities { get; } = [];

    public Option<TranscriptReportType>? SelectedTranscriptReportType
    {
        get => _selectedTranscriptReportType;
        set
        {
            // SetProperty returns false when the value is unchanged; the setter then stops before
            // touching the option flags.
            if (!Notifier.SetProperty(ref _selectedTranscriptReportType, value))
                return;

            // Keeps each option's IsSelected flag in step with the selected value.
            foreach (var item in TranscriptReportTypes.WhereNotNull())
                item.IsSelected = item.Value == value?.Value;

            // IsCondensed is computed from this selection, so it must be re-announced.
            OnPropertyChanged(nameof(IsCondensed));
            OnPropertyChanged();
        }
    }

    public Option<TranscriptReportDesignationOverlapPriority>? SelectedDesignationOverlapPriority
    {
        get => _selectedDesignationOverlapPriority;
        set
        {
            // Returns early when the value is unchanged, like the report-type setter.
            if (!Notifier.SetProperty(ref _selectedDesignationOverlapPriority, value))
                return;

            // Marks the option whose value matches the selection, unmarking the rest.
            foreach (var item in DesignationOverlapPriorities.WhereNotNull())
                item.IsSelected = item.Value == value?.Value;

            OnPropertyChanged();
        }
    }

    /// <summary>
    /// Held for the dialog's lifetime; OnViewAppearing resets it and OnYesResult writes into it.
    /// </summary>
    public TranscriptReportSettings TranscriptReportSettings { get; } = new();
    public DesignationReportSettings DesignationReportSettings { get; } = new();

    /// <summary>
    /// Builds a new combined object on each read from the current property values. The filename
    /// format comes from DialogSettings, not from SelectedFilenameFormat.
    /// </summary>
    public override ReportTypeSettings OutputSettings
    {
        get
        {
            var outputSettings = new CombinedReportSettings
            {
                IsSingleFileOutput = IsSingleFileOutput,
                ConfirmBeforeOverwrite = ConfirmBeforeOverwrite,
                ShowInFilesystem = ShowInFilesystem,
                ShowInViewer = ShowInViewer,
                NumberPagesPerReport = NumberPagesPerReport,
                FilenameFormat = DialogSettings?.FilenameFormat ?? FilenameFormat.IdName,
                MaxPerceivedTextLightness = Math.Max(DesignationReportSettings.MaxPerceivedTextLightness, TranscriptReportSettings.MaxPerceivedTextLightness)
            };
            // Designation settings are added before transcript settings; a disabled kind is left
            // out.
            if (IncludeDesignationReport)
                outputSettings.Reports.Add(DesignationReportSettings);
            if (IncludeTranscriptReport)
                outputSettings.Reports.Add(TranscriptReportSettings);
            return outputSettings;
        }
    }

    public string Ids
    {
        get => _ids;
        set => Notifier.SetProperty(ref _ids, value);
    }

    public string IdsLabel
    {
        get => _idsLabel;
        set => Notifier.SetProperty(ref _idsLabel, value);
    }

    public bool IncludeTranscriptReport
    {
        get => _includeTranscriptReport;
        set
        {
            // Stops when unchanged; otherwise recomputes HasMultipleOutputs and re-announces
            // IsCondensed, which depends on this flag.
            if (!Notifier.SetProperty(ref _includeTranscriptReport, value, true))
                return;
            OnOutputsChanged();
            OnPropertyChanged(nameof(IsCondensed));
            OnPropertyChanged();
        }
    }

    public bool IncludeDesignationReport
    {
        get => _includeDesignationReport;
        set
        {
            // Stops when unchanged; otherwise recomputes HasMultipleOutputs.
            if (!Notifier.SetProperty(ref _includeDesignationReport, value, true))
                return;
            OnOutputsChanged();
            OnPropertyChanged();
        }
    }

    public bool HasMultipleOutputs
    {
        get => _hasMultipleOutputs;
        set => Notifier.SetProperty(ref _hasMultipleOutputs, value);
    }

    public bool ShowInFilesystem
    {
        get => _showInFilesystem;
        set => Notifier.SetProperty(ref _showInFilesystem, value);
    }

    public bool ConfirmBeforeOverwrite
    {
        get => _confirmBeforeOverwrite;
        set => Notifier.SetProperty(ref _confirmBeforeOverwrite, value);
    }

    public bool IsSingleFileOutput
    {
        get => _isSingleFileOutput;
        set => Notifier.SetProperty(ref _isSingleFileOutput, value);
    }

    public bool NumberPagesPerReport
    {
        get => _numberPagesPerReport;
        set => Notifier.SetProperty(ref _numberPagesPerReport, value);
    }

    public bool ShowInViewer
    {
        get => _showInViewer;
        set => Notifier.SetProperty(ref _showInViewer, value);
    }

    /// <summary>
    /// Applies only to the transcript report.
    /// </summary>
    public bool HighlightTranscriptText
    {
        get => _highlightTranscriptText;
        set => Notifier.SetProperty(ref _highlightTranscriptText, value);
    }

    public bool PrintColorKey
    {
        get => _printColorKey;
        set => Notifier.SetProperty(ref _printColorKey, value);
    }

    public string CoverSubtitle
    {
        get => _coverSubtitle;
        set
        {
            // HasCoverSubtitle is re-announced only when the subtitle actually changes.
            if (!Notifier.SetProperty(ref _coverSubtitle, value!))
                return;
            OnPropertyChanged(nameof(HasCoverSubtitle));
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// False for both null and empty text.
    /// </summary>
    public bool HasCoverSubtitle => !string.IsNullOrEmpty(CoverSubtitle);

    public bool IncludeCoverPage
    {
        get => _includeCoverPage;
        set => Notifier.SetProperty(ref _includeCoverPage, value);
    }

    public bool IncludeDateOnCover
    {
        get => _includeDateOnCover;
        set => Notifier.SetProperty(ref _includeDateOnCover, value);
    }

    /// <summary>
    /// Applies only to the designation report.
    /// </summary>
    public bool IncludeLinks
    {
        get => _includeLinks;
        set => Notifier.SetProperty(ref _includeLinks, value);
    }

    /// <summary>
    /// Applies only to the designation report.
    /// </summary>
    public bool ShowEditedLineLabels
    {
        get => _showEditedLineLabels;
        set => Notifier.SetProperty(ref _showEditedLineLabels, value);
    }

    /// <summary>
    /// Applies only to the transcript report.
    /// </summary>
    public bool IsFirstPageFull
    {
        get => _isFirstPageFull;
        set => Notifier.SetProperty(ref _isFirstPageFull, value);
    }

    /// <summary>
    /// True only when the transcript report is on and its type is not Standard. For example, with
    /// Condensed selected it is true; turning the transcript report off makes it false.
    /// </summary>
    public bool IsCondensed => IncludeTranscriptReport && SelectedTranscriptReportType?.Value != TranscriptReportType.Standard;


    /// <summary>
    /// Stored as a boolean and mapped to ReportStyle in OnYesResult and OnViewAppearing.
    /// </summary>
    public bool UseLegacyStyle
    {
        get => _useLegacyStyle;
        set => Notifier.SetProperty(ref _useLegacyStyle, value);
    }

    /// <summary>
    /// Applies only to the designation report.
    /// </summary>
    public bool ShowOnlyPageLines
    {
        get => _showOnlyPageLines;
        set => Notifier.SetProperty(ref _showOnlyPageLines, value);
    }

    #endregion
}
