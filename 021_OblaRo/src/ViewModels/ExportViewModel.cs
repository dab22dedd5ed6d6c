using OblaRo.Collections;
using OblaRo.Devices;
using OblaRo.Extensions;
using OblaRo.IO.Export;
using OblaRo.Models;
using OblaRo.Services;

namespace OblaRo.ViewModels;

/// <summary>
/// Provides data and operations for a <see cref="ExportView"/> user interface.
/// </summary>
[ServiceRegistration(CreationPolicy.PerDependency, [typeof(IExportViewModel)])]
public class ExportViewModel : ExportViewModelBase, IExportViewModel
{
    private ExportFormat _format;
    private bool _isFormatVisible;
    private bool _isFilenameFormatVisible;
    private bool _includeSubnotebooks;
    private bool _includeAnnotationsInNotebooks;
    private bool _includeDocumentsInNotebooks;
    private bool _includeDesignationListsInNotebooks;
    private bool _includeMediaScriptsInNotebooks;
    private bool _includeAnnotationsInScenes;
    private bool _includeTranscriptsInScenes;
    private bool _isIncludeNotebookPackageOptionsVisible;
    private bool _hasExhibitListOptions;
    private bool _hasNoOptions;
    private bool _includeDocumentsInExhibitList;
    private bool _includeAudiovisualsInExhibitList;
    private bool _includeTranscriptsInExhibitList;
    private bool _includeDesignationListsInExhibitList;
    private bool _includeMediaScriptsInExhibitList;
    private bool _includePageCountsInExhibitList;
    private bool _includePagesInExhibitList;
    private bool _includeAnnotationsInExhibitList;
    private bool _includeBatesNumbersInExhibitList;
    private bool _includeNamesInExhibitList;
    private bool _includeMediaIdsInExhibitList;
    private bool _includeOnlyNotebookContentsInExhibitList;
    private bool _isTranscriptTextExport;
    private bool _includeLineNumbersInTranscriptTextExport;
    private bool _includePageNumbersInTranscriptTextExport;
    private bool _includePageBreaksInTranscriptTextExport;
    private bool _includeTimestampsInTranscriptTextExport;
    private bool _singleOutputFile;
    private bool _isSingleOutputFileOptionVisible;
    private bool _isSingleOutputFileForced;
    private bool _isAdvancedOptionsVisible;
    private bool _hasDesignationOptions;
    private bool _hasMediaScriptXmlOptions;
    private bool _hasDesignationScriptXmlOptions;
    private bool _includeOnlyAdmittedMediaInExhibitList;

    private Option<ExportFormat>? _selectedFormat;
    private Option<DesignationLineFormat>? _selectedDesignationLineFormat;
    private bool _includeAdmittedDateInExhibitList;

    /// <summary>
    /// Initializes a new instance of the <see cref="ExportViewModel"/> class.
    /// </summary>
    /// <param name="caseContext">An object describing the data context.</param>
    /// <param name="viewModelContext">An object describing the view model context.</param>
    public ExportViewModel(ICaseContext caseContext, IViewModelContext viewModelContext)
        : base(caseContext, viewModelContext)
    {
        // UpdateOptions replaces this title with one per format family.
        DisplayName = "Export";

        // The first entry is flagged as selected. SelectedDesignationLineFormat itself is set from
        // settings when the view appears.
        DesignationLineFormats.SetItems(
        [
            Option.Create("OblaRo Designation Format", DesignationLineFormat.Standard, isSelected: true),
            Option.Create("PG:LN - PG:LN no text", DesignationLineFormat.Friendly, isSelected: false),
            Option.Create("PG:LN - PG:LN with text (won't re-import)", DesignationLineFormat.FriendlyWithText, isSelected: false),
            Option.Create("Tab-Delimited (won't re-import)", DesignationLineFormat.TabDelimited, isSelected: false),
        ]);
    }

    /// <summary>
    /// Gets a value that reflects whether advanced options are visible.
    /// </summary>
    public bool IsAdvancedOptionsVisible
    {
        get => _isAdvancedOptionsVisible;
        set => Notifier.SetProperty(ref _isAdvancedOptionsVisible, value);
    }

    /// <summary>
    /// Gets a collection of data describing valid designation line formats.
    /// </summary>
    public Options<DesignationLineFormat> DesignationLineFormats { get; } = [];

    /// <summary>
    /// Gets a collection of data describing valid export formats.
    /// </summary>
    public Options<ExportFormat> Formats { get; } = [];

    /// <summary>
    /// Gets or sets a value describing the selected export format.
    /// </summary>
    public Option<ExportFormat>? SelectedFormat
    {
        get => _selectedFormat;
        set
        {
            if (Notifier.SetProperty(ref _selectedFormat, value, out _))
            {
                foreach (var option in Formats.WhereNotNull())
                {
                    // Only the option whose value matches is flagged. A null value clears every
                    // flag.
                    option.IsSelected = option.Value == value?.Value;
                }

                // The list is kept, so no reset. The last step of UpdateOptions assigns
                // SelectedFormat again with the option flagged above. When value comes from
                // Formats, that is the value just stored, so the nested set changes nothing and
                // goes no deeper. When value is null and the list is not empty, that step selects
                // the first option instead, which runs this setter once more.
                UpdateOptions(resetFormats: false);
                // The change notice is raised after the options are updated for the new selection.
                OnPropertyChanged(nameof(SelectedFormat));
            }
        }
    }

    /// <summary>
    /// Gets or sets a value describing the selected designation line format.
    /// </summary>
    public Option<DesignationLineFormat>? SelectedDesignationLineFormat
    {
        get => _selectedDesignationLineFormat;
        set
        {
            if (Notifier.SetProperty(ref _selectedDesignationLineFormat, value, out _))
            {
                foreach (var option in DesignationLineFormats.WhereNotNull())
                {
                    option.IsSelected = option.Value == value?.Value;
                }

                OnPropertyChanged(nameof(SelectedDesignationLineFormat));
            }
        }
    }

    /// <summary>
    /// Gets or sets a value describing the export format.
    /// </summary>
    public ExportFormat Format
    {
        get => _format;
        set
        {
            if (Notifier.SetProperty(ref _format, value, out _))
            {
                // A new general format rebuilds the sub-format list for its family.
                UpdateOptions(resetFormats: true);
                OnPropertyChanged(nameof(Format));
            }
        }
    }

    /// <inheritdoc />
    public bool HasNoOptions
    {
        get => _hasNoOptions;
        set => Notifier.SetProperty(ref _hasNoOptions, value);
    }

    /// <summary>
    /// Gets or sets a value that reflects whether export format options are visible.
    /// </summary>
    public bool IsFormatVisible
    {
        get => _isFormatVisible;
        set => Notifier.SetProperty(ref _isFormatVisible, value);
    }

    /// <summary>
    /// Gets or sets a value that reflects whether filename format options are visible.
    /// </summary>
    public bool IsFilenameFormatVisible
    {
        get => _isFilenameFormatVisible;
        set => Notifier.SetProperty(ref _isFilenameFormatVisible, value);
    }

    /// <summary>
    /// Gets or sets a value that reflects whether single output file options are visible.
    /// </summary>
    public bool IsSingleOutputFileOptionVisible
    {
        get => _isSingleOutputFileOptionVisible;
        set => Notifier.SetProperty(ref _isSingleOutputFileOptionVisible, value);
    }

    /// <summary>
    /// Gets or sets a value that reflects whether notebook package options are visible.
    /// </summary>
    public bool IsIncludeNotebookPackageOptionsVisible
    {
        get => _isIncludeNotebookPackageOptionsVisible;
        set
        {
            // HasAdvancedOptions is derived from this flag, so its change is announced too.
            if (Notifier.SetProperty(ref _isIncludeNotebookPackageOptionsVisible, value, out _))
            {
                OnPropertyChanged(nameof(HasAdvancedOptions));
                OnPropertyChanged(nameof(IsIncludeNotebookPackageOptionsVisible));
            }
        }
    }

    /// <summary>
    /// Gets or sets a value that reflects whether designation xml options are visible.
    /// </summary>
    public bool HasDesignationScriptXmlOptions
    {
        get => _hasDesignationScriptXmlOptions;
        set
        {
            // HasScriptXmlOptions combines both XML flags, so its change is announced too.
            if (Notifier.SetProperty(ref _hasDesignationScriptXmlOptions, value, out _))
            {
                OnPropertyChanged(nameof(HasScriptXmlOptions));
                OnPropertyChanged(nameof(HasDesignationScriptXmlOptions));
            }
        }
    }

    /// <summary>
    /// Gets or sets a value that reflects whether media script xml options are visible.
    /// </summary>
    public bool HasMediaScriptXmlOptions
    {
        get => _hasMediaScriptXmlOptions;
        set
        {
            // HasScriptXmlOptions combines both XML flags, so its change is announced too.
            if (Notifier.SetProperty(ref _hasMediaScriptXmlOptions, value, out _))
            {
                OnPropertyChanged(nameof(HasScriptXmlOptions));
                OnPropertyChanged(nameof(HasMediaScriptXmlOptions));
            }
        }
    }

    /// <summary>
    /// Gets a value that reflects whether xml options are visible.
    /// </summary>
    public bool HasScriptXmlOptions => HasMediaScriptXmlOptions || HasDesignationScriptXmlOptions;

    /// <summary>
    /// Gets or sets a value indicating whether to include subnotebooks.
    /// </summary>
    public bool IncludeSubnotebooks
    {
        get => _includeSubnotebooks;
        set => Notifier.SetProperty(ref _includeSubnotebooks, value);
    }

    /// <summary>
    /// Gets or sets a value indicating whether to include annotations.
    /// </summary>
    public bool IncludeAnnotationsInNotebooks
    {
        get => _includeAnnotationsInNotebooks;
        set => Notifier.SetProperty(ref _includeAnnotationsInNotebooks, value);
    }

    /// <summary>
    /// Gets or sets a value indicating whether to include designation lists.
    /// </summary>
    public bool IncludeDesignationListsInNotebooks
    {
        get => _includeDesignationListsInNotebooks;
        set => Notifier.SetProperty(ref _includeDesignationListsInNotebooks, value);
    }

    /// <summary>
    /// Gets or sets a value indicating whether to include media scripts.
    /// </summary>
    public bool IncludeMediaScriptsInNotebooks
    {
        get => _includeMediaScriptsInNotebooks;
        set => Notifier.SetProperty(ref _includeMediaScriptsInNotebooks, value);
    }

    /// <summary>
    /// Gets or sets a value indicating whether to include documents.
    /// </summary>
    public bool IncludeDocumentsInNotebooks
    {
        get => _includeDocumentsInNotebooks;
        set => Notifier.SetProperty(ref _includeDocumentsInNotebooks, value);
    }

    /// <summary>
    /// Gets or sets a value indicating whether to include annotations.
    /// </summary>
    public bool IncludeAnnotationsInScenes
    {
        get => _includeAnnotationsInScenes;
        set => Notifier.SetProperty(ref _includeAnnotationsInScenes, value);
    }

    /// <summary>
    /// Gets or sets a value indicating whether to include transcripts.
    /// </summary>
    public bool IncludeTranscriptsInScenes
    {
        get => _includeTranscriptsInScenes;
        set => Notifier.SetProperty(ref _includeTranscriptsInScenes, value);
    }

    /// <summary>
    /// Gets or sets a value indicating whether a single output file is forced.
    /// </summary>
    public bool IsSingleOutputFileForced
    {
        get => _isSingleOutputFileForced;
        set => Notifier.SetProperty(ref _isSingleOutputFileForced, value);
    }

    /// <summary>
    /// Gets or sets a value indicating whether to create a single output file containing all data.
    /// </summary>
    public bool SingleOutputFile
    {
        get => _singleOutputFile;
        set => Notifier.SetProperty(ref _singleOutputFile, value);
    }

    /// <summary>
    /// Gets or sets a value indicating whether designation options are visible.
    /// </summary>
    public bool HasDesignationOptions
    {
        get => _hasDesignationOptions;
        set => Notifier.SetProperty(ref _hasDesignationOptions, value);
    }

    /// <summary>
    /// Gets or sets a value indicating whether exhibit list options are visible.
    /// </summary>
    public bool HasExhibitListOptions
    {
        get => _hasExhibitListOptions;
        set => Notifier.SetProperty(ref _hasExhibitListOptions, value);
    }

    /// <summary>
    /// Gets or sets a value indicating whether to include designations in the export.
    /// </summary>
    public bool IncludeDesignationListsInExhibitList
    {
        get => _includeDesignationListsInExhibitList;
        set => Notifier.SetProperty(ref _includeDesignationListsInExhibitList, value);
    }

    /// <summary>
    /// Gets or sets a value indicating whether to include media scripts in the export.
    /// </summary>
    public bool IncludeMediaScriptsInExhibitList
    {
        get => _includeMediaScriptsInExhibitList;
        set => Notifier.SetProperty(ref _includeMediaScriptsInExhibitList, value);
    }

    /// <summary>
    /// Gets or sets a value indicating whether to include transcripts in the export.
    /// </summary>
    public bool IncludeTranscriptsInExhibitList
    {
        get => _includeTranscriptsInExhibitList;
        set => Notifier.SetProperty(ref _includeTranscriptsInExhibitList, value);
    }

    /// <summary>
    /// Gets or sets a value indicating whether to include audiovisuals in the export.
    /// </summary>
    public bool IncludeAudiovisualsInExhibitList
    {
        get => _includeAudiovisualsInExhibitList;
        set => Notifier.SetProperty(ref _includeAudiovisualsInExhibitList, value);
    }

    /// <summary>
    /// Gets or sets a value indicating whether to include documents in the export.
    /// </summary>
    public bool IncludeDocumentsInExhibitList
    {
        get => _includeDocumentsInExhibitList;
        set => Notifier.SetProperty(ref _includeDocumentsInExhibitList, value);
    }

    /// <summary>
    /// Gets or sets a value indicating whether to include page counts in the export.
    /// </summary>
    public bool IncludePageCountsInExhibitList
    {
        get => _includePageCountsInExhibitList;
        set => Notifier.SetProperty(ref _includePageCountsInExhibitList, value);
    }

    /// <summary>
    /// Gets or sets a value indicating whether to include page numbers in the export.
    /// </summary>
    public bool IncludePagesInExhibitList
    {
        get => _includePagesInExhibitList;
        set
        {
            // Clearing pages also clears Bates numbers, which need page data. Turning pages on
            // leaves Bates as it is.
            if (Notifier.SetProperty(ref _includePagesInExhibitList, value, out _))
            {
                if (!value)
                {
                    IncludeBatesNumbersInExhibitList = false;
                }

                OnPropertyChanged(nameof(IncludePagesInExhibitList));
            }
        }
    }

    /// <summary>
    /// Gets or sets a value indicating whether to include annotations in the export.
    /// </summary>
    public bool IncludeAnnotationsInExhibitList
    {
        get => _includeAnnotationsInExhibitList;
        set => Notifier.SetProperty(ref _includeAnnotationsInExhibitList, value);
    }

    /// <summary>
    /// Gets or sets a value indicating whether to include Bates numbers in the export.
    /// </summary>
    public bool IncludeBatesNumbersInExhibitList
    {
        get => _includeBatesNumbersInExhibitList;
        set
        {
            // Bates numbers depend on both pages and media IDs. Turning Bates on switches both on,
            // and turning either of them off switches Bates off. The chain stops after one hop:
            // the pages and media ID setters react only to false, and this setter reacts only to
            // true.
            if (Notifier.SetProperty(ref _includeBatesNumbersInExhibitList, value, out _))
            {
                if (value)
                {
                    IncludePagesInExhibitList = true;
                    IncludeMediaIdsInExhibitList = true;
                }

                OnPropertyChanged(nameof(IncludeBatesNumbersInExhibitList));
            }
        }
    }

    /// <summary>
    /// Gets or sets a value indicating whether to include media names in the export.
    /// </summary>
    public bool IncludeNamesInExhibitList
    {
        get => _includeNamesInExhibitList;
        set => Notifier.SetProperty(ref _includeNamesInExhibitList, value);
    }

    /// <summary>
    /// Gets or sets a value indicating whether to include media IDs in the export.
    /// </summary>
    public bool IncludeMediaIdsInExhibitList
    {
        get => _includeMediaIdsInExhibitList;
        set
        {
            // Clearing media IDs also clears Bates numbers. Turning media IDs on leaves Bates as
            // it is.
            if (Notifier.SetProperty(ref _includeMediaIdsInExhibitList, value, out _))
            {
                if (!value)
                {
                    IncludeBatesNumbersInExhibitList = false;
                }

                OnPropertyChanged(nameof(IncludeMediaIdsInExhibitList));
            }
        }
    }
    /// <summary>
    /// Gets or sets a value indicating whether to include only admitted media in the export.
    /// </summary>
    public bool IncludeOnlyAdmittedMediaInExhibitList
    {
        get => _includeOnlyAdmittedMediaInExhibitList;
        set => Notifier.SetProperty(ref _includeOnlyAdmittedMediaInExhibitList, value);
    }

    /// <summary>
    /// Gets or sets a value indicating whether to include the admitted date in the export.
    /// </summary>
    public bool IncludeAdmittedDateInExhibitList
    {
        get => _includeAdmittedDateInExhibitList;
        set => Notifier.SetProperty(ref _includeAdmittedDateInExhibitList, value);
    }

    /// <summary>
    /// Gets or sets a value indicating whether to include only notebook contents in the export.
    /// </summary>
    public bool IncludeOnlyNotebookContentsInExhibitList
    {
        get => _includeOnlyNotebookContentsInExhibitList;
        set => Notifier.SetProperty(ref _includeOnlyNotebookContentsInExhibitList, value);
    }

    /// <summary>
    /// Gets or sets a value indicating if transcript text is exported
    /// </summary>
    public bool IsTranscriptTextExport
    {
        get => _isTranscriptTextExport;
        set => Notifier.SetProperty(ref _isTranscriptTextExport, value);
    }

    /// <summary>
    /// Gets or sets a value indicating whether to include line numbers in transcript text export.
    /// </summary>
    public bool IncludeLineNumbersInTranscriptTextExport
    {
        get => _includeLineNumbersInTranscriptTextExport;
        set => Notifier.SetProperty(ref _includeLineNumbersInTranscriptTextExport, value);
    }

    /// <summary>
    /// Gets or sets a value indicating whether to include page numbers in transcript text export.
    /// </summary>
    public bool IncludePageNumbersInTranscriptTextExport
    {
        get => _includePageNumbersInTranscriptTextExport;
        set => Notifier.SetProperty(ref _includePageNumbersInTranscriptTextExport, value);
    }

    /// <summary>
    /// Gets or sets a value indicating whether to include page breaks in transcript text export.
    /// </summary>
    public bool IncludePageBreaksInTranscriptTextExport
    {
        get => _includePageBreaksInTranscriptTextExport;
        set => Notifier.SetProperty(ref _includePageBreaksInTranscriptTextExport, value);
    }

    /// <summary>
    /// Gets or sets a value indicating whether to include timestamps in transcript text export.
    /// </summary>
    public bool IncludeTimestampsInTranscriptTextExport
    {
        get => _includeTimestampsInTranscriptTextExport;
        set => Notifier.SetProperty(ref _includeTimestampsInTranscriptTextExport, value);
    }

    /// <summary>
    /// Gets a value indicating whether advanced options are visible.
    /// </summary>
    public bool HasAdvancedOptions => IsIncludeNotebookPackageOptionsVisible;

    /// <inheritdoc />
    public void ShowAdvancedOptions() => IsAdvancedOptionsVisible = true;

    /// <inheritdoc />
    public void HideAdvancedOptions() => IsAdvancedOptionsVisible = false;

    /// <summary>
    /// Updates user interface options based on current view state.
    /// </summary>
    /// <param name="resetFormats">
    /// A value indicating whether to re-initialize lists of format options.
    /// </param>
    protected override void UpdateOptions(bool resetFormats)
    {
        if (resetFormats)
        {
            Formats.Clear();
        }

        // Every visibility flag is cleared first, so options of the previously shown format don't
        // stay visible. Each branch then switches on only its own options.
        IsFormatVisible = default;
        IsIncludeNotebookPackageOptionsVisible = default;
        IsSingleOutputFileOptionVisible = default;
        IsSingleOutputFileForced = default;
        IsTranscriptTextExport = default;
        HasDesignationOptions = default;
        HasExhibitListOptions = default;
        HasDesignationScriptXmlOptions = default;
        HasMediaScriptXmlOptions = default;
        HasNoOptions = default;
        // The caption is reset on every update, whatever format is shown.
        YesOkCaption = "Begin Export";
        // The chosen sub-format wins over Format. Format is used only while nothing is selected.
        var format = SelectedFormat?.Value ?? Format;

        // This switch branches on the format family. Inside a branch, format still holds the
        // concrete sub-format, such as a notebook package versus a notebook text file.
        switch (format.GetTypeFlag())
        {
            case ExportFormat.DesignationScripts:
                {
                    DisplayName = "Export Designations";
                    UpdateDesignationOptions<DesignationScript>(resetFormats, format);

                    if (resetFormats)
                    {
                        // The help topic depends only on the format family, so it is set only when
                        // the list is rebuilt. The help command is invalidated after the topic
                        // changes.
                        HelpTopicParameter.Topic = HelpTopic.ExportDesignationScripts;
                        Commands.ShowHelpTopic.Invalidate();
                    }

                    break;
                }
            case ExportFormat.MediaScripts:
                {
                    DisplayName = "Export Media Scripts";
                    UpdateDesignationOptions<MediaScript>(resetFormats, format);

                    if (resetFormats)
                    {
                        HelpTopicParameter.Topic = HelpTopic.ExportMediaScripts;
                        Commands.ShowHelpTopic.Invalidate();
                    }

                    break;
                }
            case ExportFormat.ExhibitList:
                {
                    DisplayName = "Export Exhibit List";
                    HasExhibitListOptions = true;
                    IsFilenameFormatVisible = false;

                    if (resetFormats)
                    {
                        // This list has a single entry, so the format picker stays hidden.
                        Formats.SetItems(
                            Option.Create("Exhibit List", ExportFormat.ExhibitListAsText, isSelected: false));

                        HelpTopicParameter.Topic = HelpTopic.ExportExhibitList;
                        Commands.ShowHelpTopic.Invalidate();
                    }

                    break;
                }

            case ExportFormat.Notebooks:
                {
                    DisplayName = "Export Notebooks";

                    // Only notebooks that don't require attachment count. Exactly one such
                    // notebook forces a single output file and hides the choice. Zero, or two or
                    // more, leave the choice visible and unforced.
                    var isSingleOutputFileForced = Records.Count(r => r is Notebook n && !n.IsAttachmentRequired) == 1;
                    IsSingleOutputFileForced = isSingleOutputFileForced;
                    IsSingleOutputFileOptionVisible = !isSingleOutputFileForced;
                    // Package options apply only to the package sub-format. This flag also drives
                    // HasAdvancedOptions.
                    IsIncludeNotebookPackageOptionsVisible = format is ExportFormat.NotebooksAsPackage;
                    IsFilenameFormatVisible = false;

                    if (resetFormats)
                    {
                        // The entry matching the current format is preselected, so the closing
                        // step of this method keeps it.
                        var formatsAsArray = ReadOnlyArray.AsReadOnlyArray(
                            Option.Create("Notebook Package", ExportFormat.NotebooksAsPackage, format is ExportFormat.NotebooksAsPackage),
                            Option.Create("Notebook Text File", ExportFormat.NotebooksAsText, format is ExportFormat.NotebooksAsText));

                        Formats.SetItems(formatsAsArray);

                        HelpTopicParameter.Topic = HelpTopic.ExportNotebooks;
                        Commands.ShowHelpTopic.Invalidate();
                    }

                    break;
                }
            case ExportFormat.Transcripts:
                {
                    switch (format)
                    {
                        // Only plain-text transcript export has options. Other transcript formats
                        // show the no-options state.
                        case ExportFormat.TranscriptsAsText:
                            DisplayName = "Export Transcripts";
                            IsTranscriptTextExport = true;
                            break;
                        default:
                            DisplayName = "Export Transcripts";
                            HasNoOptions = true;
                            break;
                    }

                    break;
                }
            default:
                DisplayName = "Export";
                break;
        }

        // With an empty list, as for transcripts or an unknown format, the selection is left as it
        // is. Otherwise the flagged option is kept, or the first one is selected, and the picker
        // shows only when there is more than one entry.
        if (Formats.Count > 0)
        {
            SelectedFormat = Formats.FirstOrDefault(f => f?.IsSelected == true) ?? Formats[0];
            IsFormatVisible = Formats.Count > 1;
        }
    }

    /// <summary>
    /// Updates designation options based on current view state.
    /// </summary>
    /// <param name="resetFormats">
    /// A value indicating whether to re-initialize lists of format options.
    /// </param>
    /// <param name="format">
    /// One of the <see cref="OblaRo.IO.Export.ExportFormat"/> values.
    /// </param>
    /// <typeparam name="TScript">
    /// A type that implements the <see cref="IScriptRecord"/> interface.
    /// </typeparam>
    protected void UpdateDesignationOptions<TScript>(bool resetFormats, ExportFormat format)
        where TScript : IScriptRecord
    {
        // Only plain-text and TextMap output can be merged into one file, and merging is forced
        // when at most one script of this type exists. With 0 or 1 script the option is forced and
        // hidden. With 3 scripts it is shown and left to the user. For XML it is neither forced
        // nor shown.
        var isSingleFileFormat = format.IsPlainTextFormat() || format.IsTextMapFormat();
        var scriptCount = Records.OfType<TScript>().Count();
        var isSingleOutputFileForced = isSingleFileFormat && scriptCount <= 1;
        IsSingleOutputFileForced = isSingleOutputFileForced;
        IsSingleOutputFileOptionVisible = isSingleFileFormat && !isSingleOutputFileForced;
        // Designation line formats apply only to plain-text output.
        HasDesignationOptions = format.IsPlainTextFormat();
        IsFilenameFormatVisible = true;

        // XML output shows both XML option groups, whatever TScript is.
        if (format.IsXmlFormat())
        {
            HasMediaScriptXmlOptions = true;
            HasDesignationScriptXmlOptions = true;
        }

        if (resetFormats)
        {
            // The list follows the family of format. Designation script formats get designation
            // entries, and any other format gets media script entries.
            if (format.IsDesignationScript())
            {
                var formatsAsArray = ReadOnlyArray.AsReadOnlyArray(
                    Option.Create("Designation Text File", ExportFormat.DesignationScriptsAsText, format == ExportFormat.DesignationScriptsAsText),
                    Option.Create("Designation XML File", ExportFormat.DesignationScriptsAsXml, format == ExportFormat.DesignationScriptsAsXml),
                    Option.Create("TextMap Annotations File (CSV)", ExportFormat.DesignationScriptsAsTextMap, format == ExportFormat.DesignationScriptsAsTextMap));

                Formats.SetItems(formatsAsArray);
            }
            else
            {
                var formatsAsArray = ReadOnlyArray.AsReadOnlyArray(
                    Option.Create("Media Script Text File", ExportFormat.MediaScriptsAsText, format == ExportFormat.MediaScriptsAsText),
                    Option.Create("Media Script XML File", ExportFormat.MediaScriptsAsXml, format == ExportFormat.MediaScriptsAsXml),
                    Option.Create("TextMap Annotations File (CSV)", ExportFormat.MediaScriptsAsTextMap, format == ExportFormat.MediaScriptsAsTextMap));

                Formats.SetItems(formatsAsArray);
            }
        }
    }

    /// <inheritdoc />
    protected override async Task<bool> ValidateYesResult()
    {
        // The output folder is checked first, so an unusable path is reported before any exhibit
        // list choices.
        if (!ViewModelContext.FileManager.IsFolderValidOrCreateable(OutputFolderPath))
        {
            await NavigationService.ShowWarningDialog(
                $"Please use a different output path.{Str.Nl2}" +
                "The exported files can't be saved to the location specified.",
                title: "Error");

            return false;
        }

        // This check applies only to exhibit lists. The "is true" test lets a null selection skip
        // it. Pages count as a content type here, alongside the media kinds.
        if (SelectedFormat?.Value.IsExhibitList() is true &&
            !IncludeDocumentsInExhibitList && !IncludePagesInExhibitList && !IncludeAnnotationsInExhibitList &&
            !IncludeAudiovisualsInExhibitList && !IncludeTranscriptsInExhibitList &&
            !IncludeDesignationListsInExhibitList && !IncludeMediaScriptsInExhibitList)
        {
            await NavigationService.ShowWarningDialog(
                "Please choose at least one exhibit type to include in the export.",
                title: "Error");

            return false;
        }

        // An exhibit list needs at least one way to identify each entry: ID, name or Bates number.
        if (SelectedFormat?.Value.IsExhibitList() is true &&
            !IncludeMediaIdsInExhibitList && !IncludeNamesInExhibitList && !IncludeBatesNumbersInExhibitList)
        {
            await NavigationService.ShowWarningDialog(
                "Please choose at least one valid media identifier (ID, name, and/or Bates) to include in the export.",
                title: "Error");

            return false;
        }

        return true;
    }

    /// <inheritdoc />
    protected override async Task OnYesResult()
    {
        // The base runs first. Then every option is stored in settings for the next export.
        await base.OnYesResult();

        Settings.IncludeSubnotebooks = IncludeSubnotebooks;
        Settings.IncludeAnnotationsInNotebooks = IncludeAnnotationsInNotebooks;
        Settings.IncludeDesignationListsInNotebooks = IncludeDesignationListsInNotebooks;
        Settings.IncludeMediaScriptsInNotebooks = IncludeMediaScriptsInNotebooks;
        Settings.IncludeDocumentsInNotebooks = IncludeDocumentsInNotebooks;
        Settings.IncludeAnnotationsInScenes = IncludeAnnotationsInScenes;
        Settings.IncludeTranscriptsInScenes = IncludeTranscriptsInScenes;
        Settings.IncludeDocumentsInExhibitList = IncludeDocumentsInExhibitList;
        Settings.IncludeAudiovisualsInExhibitList = IncludeAudiovisualsInExhibitList;
        Settings.IncludeTranscriptsInExhibitList = IncludeTranscriptsInExhibitList;
        Settings.IncludeDesignationListsInExhibitList = IncludeDesignationListsInExhibitList;
        Settings.IncludeMediaScriptsInExhibitList = IncludeMediaScriptsInExhibitList;
        Settings.IncludePageCountsInExhibitList = IncludePageCountsInExhibitList;
        Settings.IncludePagesInExhibitList = IncludePagesInExhibitList;
        Settings.IncludeAnnotationsInExhibitList = IncludeAnnotationsInExhibitList;
        Settings.IncludeBatesNumbersInExhibitList = IncludeBatesNumbersInExhibitList;
        Settings.IncludeNamesInExhibitList = IncludeNamesInExhibitList;
        Settings.IncludeMediaIdsInExhibitList = IncludeMediaIdsInExhibitList;
        Settings.IncludeOnlyAdmittedMediaInExhibitList = IncludeOnlyAdmittedMediaInExhibitList;
        Settings.IncludeAdmittedDateInExhibitList = IncludeAdmittedDateInExhibitList;
        Settings.IncludeOnlyNotebookContentsInExhibitList = IncludeOnlyNotebookContentsInExhibitList;
        Settings.IncludeLineNumbersInTranscriptTextExport = IncludeLineNumbersInTranscriptTextExport;
        Settings.IncludePageNumbersInTranscriptTextExport = IncludePageNumbersInTranscriptTextExport;
        Settings.IncludePageBreaksInTranscriptTextExport = IncludePageBreaksInTranscriptTextExport;
        Settings.IncludeTimestampsInTranscriptTextExport = IncludeTimestampsInTranscriptTextExport;
        Settings.OutputSingleFile = SingleOutputFile;
        // With no line format selected, the stored one is kept.
        Settings.DesignationLineFormat = SelectedDesignationLineFormat?.Value ?? Settings.DesignationLineFormat;
        Settings.OpenOutputFolder = OpenOutputFolder;
        var format = SelectedFormat?.Value;

        if (format is not null)
        {
            // Only the family being exported gets its sub-format saved, so the last choices for
            // other families stay as they were.
            if (format.Value.IsDesignationScript())
            {
                Settings.DesignationScriptFormat = SelectedFormat?.Value ?? Settings.DesignationScriptFormat;
            }

            if (format.Value.IsMediaScript())
            {
                Settings.MediaScriptFormat = SelectedFormat?.Value ?? Settings.MediaScriptFormat;
            }

            if (format.Value.IsNotebook())
            {
                Settings.NotebookFormat = SelectedFormat?.Value ?? Settings.NotebookFormat;
            }

            // This writes the field, not the property, so closing doesn't rebuild the options or
            // raise change notices.
            _format = format.Value;
        }
    }

    /// <inheritdoc />
    protected override void OnViewAppearing()
    {
        // Settings load before base.OnViewAppearing and the option update, so both see the stored
        // choices.
        IncludeSubnotebooks = Settings.IncludeSubnotebooks;
        IncludeAnnotationsInNotebooks = Settings.IncludeAnnotationsInNotebooks;
        IncludeDocumentsInNotebooks = Settings.IncludeDocumentsInNotebooks;
        IncludeDesignationListsInNotebooks = Settings.IncludeDesignationListsInNotebooks;
        IncludeMediaScriptsInNotebooks = Settings.IncludeMediaScriptsInNotebooks;
        IncludeAnnotationsInScenes = Settings.IncludeAnnotationsInScenes;
        IncludeTranscriptsInScenes = Settings.IncludeTranscriptsInScenes;
        IncludeDocumentsInExhibitList = Settings.IncludeDocumentsInExhibitList;
        IncludeAudiovisualsInExhibitList = Settings.IncludeAudiovisualsInExhibitList;
        IncludeTranscriptsInExhibitList = Settings.IncludeTranscriptsInExhibitList;
        IncludeDesignationListsInExhibitList = Settings.IncludeDesignationListsInExhibitList;
        IncludeMediaScriptsInExhibitList = Settings.IncludeMediaScriptsInExhibitList;
        IncludePageCountsInExhibitList = Settings.IncludePageCountsInExhibitList;
        IncludePagesInExhibitList = Settings.IncludePagesInExhibitList;
        IncludeAnnotationsInExhibitList = Settings.IncludeAnnotationsInExhibitList;
        // Bates loads after pages and before media IDs. Turning Bates on forces pages and media
        // IDs on, and the media ID value loaded next can switch Bates off again. For stored Bates
        // = true and media IDs = false, the dialog opens with Bates off, media IDs off and pages
        // on.
        IncludeBatesNumbersInExhibitList = Settings.IncludeBatesNumbersInExhibitList;
        IncludeNamesInExhibitList = Settings.IncludeNamesInExhibitList;
        IncludeMediaIdsInExhibitList = Settings.IncludeMediaIdsInExhibitList;
        IncludeOnlyAdmittedMediaInExhibitList = Settings.IncludeOnlyAdmittedMediaInExhibitList;
        IncludeAdmittedDateInExhibitList = Settings.IncludeAdmittedDateInExhibitList;
        IncludeOnlyNotebookContentsInExhibitList = Settings.IncludeOnlyNotebookContentsInExhibitList;
        IncludeLineNumbersInTranscriptTextExport = Settings.IncludeLineNumbersInTranscriptTextExport;
        IncludePageNumbersInTranscriptTextExport = Settings.IncludePageNumbersInTranscriptTextExport;
        IncludePageBreaksInTranscriptTextExport = Settings.IncludePageBreaksInTranscriptTextExport;
        IncludeTimestampsInTranscriptTextExport = Settings.IncludeTimestampsInTranscriptTextExport;
        // A stored line format that is not in the list leaves nothing selected. Saving then keeps
        // the stored value.
        SelectedDesignationLineFormat = DesignationLineFormats.FirstOrDefault(f => f?.Value == Settings.DesignationLineFormat);
        OpenOutputFolder = Settings.OpenOutputFolder;
        SingleOutputFile = Settings.OutputSingleFile;

        base.OnViewAppearing();

        // The list is rebuilt for Format before the saved sub-format is looked up in it.
        UpdateOptions(resetFormats: true);

        var selectedFormat = SelectedFormat;

        // The family is taken from Format, not from the selection. The saved sub-format of that
        // family replaces the selection when it is in the list.
        if (Format.IsDesignationScript())
        {
            selectedFormat = Formats.FirstOrDefault(f => f?.Value == Settings.DesignationScriptFormat);
        }

        if (Format.IsMediaScript())
        {
            selectedFormat = Formats.FirstOrDefault(f => f?.Value == Settings.MediaScriptFormat);
        }

        if (Format.IsNotebook())
        {
            selectedFormat = Formats.FirstOrDefault(f => f?.Value == Settings.NotebookFormat);
        }

        // A saved format that is not in the list falls back to the first entry. An empty list
        // leaves the selection null.
        SelectedFormat = selectedFormat ?? Formats.FirstOrDefault();
    }
}
