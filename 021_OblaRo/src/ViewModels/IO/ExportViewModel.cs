/*
 * Drives an export dialog: it turns the requested export format into a list of concrete output
 * formats, shows or hides option groups to suit the choice, checks the user's choices, and copies
 * them to and from the persisted Settings. Format selects a family of formats. Its setter and
 * OnViewAppearing call UpdateOptions with resetFormats true, which rebuilds Formats. The
 * SelectedFormat setter calls it with false, so only the visibility flags follow the concrete
 * choice. OnViewAppearing loads the options from Settings and OnYesResult writes them back. The
 * exhibit-list identifier setters tie Bates numbers to page and media ID output.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Autofac;
using OblaRo.Services;
using OblaRo.Models;
using OblaRo.Collections;
using OblaRo.Devices;
using OblaRo.Extensions;
using OblaRo.IO;
using OblaRo.IO.Export;

namespace OblaRo.ViewModels.IO
{
    /// <summary>
    /// The class is registered under IExportViewModel with the PerDependency creation policy, and
    /// its constructor takes the case and view-model contexts from the container.
    /// </summary>
    [ServiceRegistration(CreationPolicy.PerDependency, new[] { typeof(IExportViewModel) })]
    public class ExportViewModel : ExportViewModelBase, IExportViewModel, IHasDisplay
    {

        // Holds the concrete formats offered for the current family, such as text, XML or TextMap
        // for designation scripts. UpdateOptions rebuilds the list only when resetFormats is true
        // and otherwise leaves it unchanged. The list is empty for transcript and unrecognised
        // families.
        public Options<ExportFormat> Formats { get; } = new();
        // Filled once in the constructor and never rebuilt. OnViewAppearing picks the entry whose
        // value matches Settings.DesignationLineFormat.
        public Options<DesignationLineFormat> DesignationLineFormats { get; } = new();

        public ExportViewModel(
            ICaseContext caseContext, IViewModelContext viewModelContext) :
                base(caseContext, viewModelContext)
        {
            // Placeholder title that UpdateOptions replaces with a family-specific one when the
            // format is applied.
            DisplayName = "Export";

            // Four fixed line formats, with Standard marked as selected. The selected property
            // itself stays null until OnViewAppearing matches one of these entries against the
            // persisted setting.
            DesignationLineFormats.SetItems(
                ReadOnlyArray.AsReadOnlyArray(
                    Option.Create(
                        name: "OblaRo Designation Format", 
                        value: DesignationLineFormat.Standard,
                        isSelected: true), 
                    Option.Create(
                        name: "PG:LN - PG:LN no text", 
                        value: DesignationLineFormat.Friendly,
                        isSelected: false),
                    Option.Create(
                        name: "PG:LN - PG:LN with text (won't re-import)", 
                        value: DesignationLineFormat.FriendlyWithText,
                        isSelected: false),
                    Option.Create(
                        name: "Tab-Delimited (won't re-import)", 
                        value: DesignationLineFormat.TabDelimited,
                        isSelected: false)));
        }

        // Only toggles the flag the view binds to. HasAdvancedOptions, which says whether there is
        // anything to show, is computed separately.
        public void ShowAdvancedOptions()
        {
            IsAdvancedOptionsVisible = true;
        }

        public void HideAdvancedOptions()
        {
            IsAdvancedOptionsVisible = false;
        }

        // Recomputes the dialog's visibility flags and captions from the current format. With
        // resetFormats true it also replaces Formats and the help topic. Callers: the Format
        // setter and OnViewAppearing pass true, and the SelectedFormat setter passes false.
        protected override void UpdateOptions(bool resetFormats)
        {
            // Clearing here means that a family with no concrete formats, such as transcripts,
            // ends up with an empty list, and the selection block at the end is skipped.
            if (resetFormats)
                Formats.Clear();

            // The flags listed here go back to false before each pass, so only the branch for the
            // current family switches its own groups back on. Values left over from an earlier
            // family don't survive, except for flags that are assigned only inside branches.
            IsFormatVisible = false;
            IsIncludeNotebookPackageOptionsVisible = false;
            IsSingleOutputFileOptionVisible = false;
            IsSingleOutputFileForced = false;
            IsTranscriptTextExport = false;
            HasDesignationOptions = false;
            HasExhibitListOptions = false;
            HasDesignationScriptXmlOptions = false;
            HasMediaScriptXmlOptions = false;
            HasNoOptions = false;
            YesOkCaption = "Begin Export";

            // A concrete selection wins over the requested Format. On the first pass after a reset
            // SelectedFormat may still hold the previous family's option, and its value then
            // decides the branch.
            var format = SelectedFormat?.Value ?? Format;
            // The switch is on the family flag returned by GetTypeFlag, while format keeps the
            // concrete value. This is why branches below compare format against values such as
            // TranscriptsAsText or NotebooksAsPackage.
            switch (format.GetTypeFlag())
            {
                // The three script families share UpdateDesignationOptions and differ only in
                // their title, the record type counted for the single-file rule, and the help
                // topic.
                case ExportFormat.DesignationScripts:
                    DisplayName = "Export Designations";
                    UpdateDesignationOptions<DesignationScript>(resetFormats, format);
                    if (resetFormats)
                    {
                        // The help topic changes only when the family is rebuilt. Invalidate makes
                        // the help command recheck itself against the new topic.
                        HelpTopicParameter.Topic = HelpTopic.ExportDesignationScripts;
                        Commands.ShowHelpTopic.Invalidate();
                    }
                    break;

                case ExportFormat.MediaScripts:
                    DisplayName = "Export Media Scripts";
                    UpdateDesignationOptions<MediaScript>(resetFormats, format);
                    if (resetFormats)
                    {
                        HelpTopicParameter.Topic = HelpTopic.ExportMediaScripts;
                        Commands.ShowHelpTopic.Invalidate();
                    }
                    break;

                case ExportFormat.TimelineScripts:
                    DisplayName = "Export Timeline Scripts";
                    UpdateDesignationOptions<TimelineScript>(resetFormats, format);
                    if (resetFormats)
                    {
                        HelpTopicParameter.Topic = HelpTopic.ExportTimelineScripts;
                        Commands.ShowHelpTopic.Invalidate();
                    }
                    break;

                case ExportFormat.ExhibitList:
                    DisplayName = "Export Exhibit List";
                    // Exhibit lists have a single output format and hide the filename format
                    // option, and the exhibit-list checkboxes become visible.
                    HasExhibitListOptions = true;
                    IsFilenameFormatVisible = false;
                    if (resetFormats)
                    {
                        // The only entry is created unselected. The block after the switch then
                        // falls back to Formats[0], and because the count is 1 the format picker
                        // stays hidden.
                        Formats.SetItems(Option.Create(
                            name: "Exhibit List", 
                            value: ExportFormat.ExhibitListAsText,
                            isSelected: false));
                        HelpTopicParameter.Topic = HelpTopic.ExportExhibitList;
                        Commands.ShowHelpTopic.Invalidate();
                    }
                    break;

                case ExportFormat.Notebooks:
                    DisplayName = "Export Notebooks";
                    // Counts the notebooks in Records that don't require attachments. Example:
                    // exactly one such notebook gives isAllRequired true, so single-file output is
                    // forced and its checkbox is hidden. Zero or two such notebooks leave the
                    // checkbox visible and not forced.
                    var isAllRequired = Records.Count(r => 
                        (r is Notebook notebook) && !notebook.IsAttachmentRequired) == 1;
                    IsSingleOutputFileForced = isAllRequired;
                    IsSingleOutputFileOptionVisible = !isAllRequired;
                    // Package options appear only for the package format. Switching the selection
                    // to Notebook Text File reruns this with resetFormats false and hides them
                    // again, which also changes HasAdvancedOptions.
                    IsIncludeNotebookPackageOptionsVisible = (format == ExportFormat.NotebooksAsPackage);
                    IsFilenameFormatVisible = false;
                    if (resetFormats)
                    {
                        // Each option starts selected only if it equals the current concrete
                        // format. If neither matches, for example when format is the bare
                        // Notebooks family value, the block after the switch picks the first
                        // entry.
                        Formats.SetItems(ReadOnlyArray.AsReadOnlyArray(
                            Option.Create(
                                name: "Notebook Package", 
                                value: ExportFormat.NotebooksAsPackage,
                                isSelected: format == ExportFormat.NotebooksAsPackage),
                            Option.Create(
                                name: "Notebook Text File", 
                                value: ExportFormat.NotebooksAsText,
                                isSelected: format == ExportFormat.NotebooksAsText)));
                        HelpTopicParameter.Topic = HelpTopic.ExportNotebooks;
                        Commands.ShowHelpTopic.Invalidate();
                    }
                    break;

                case ExportFormat.Transcripts:
                    // Both branches give the same title. Only the text export has its own option
                    // group. Any other transcript format sets HasNoOptions so the view can show
                    // that there is nothing to configure.
                    if (format == ExportFormat.TranscriptsAsText)
                    {
                        DisplayName = "Export Transcripts";
                        IsTranscriptTextExport = true;
                    }
                    else
                    {
                        DisplayName = "Export Transcripts";
                        HasNoOptions = true;
                    }
                    break;

                // Unrecognised families get the generic title and no option groups. Formats is
                // left as it is, or empty after a reset.
                default:
                    DisplayName = "Export";
                    break;
            }

            // Runs after every branch. It picks the option flagged IsSelected, or the first one,
            // and shows the picker only when there is a real choice of two or more. When the list
            // is empty, SelectedFormat and IsFormatVisible keep whatever values they already had.
            if (Formats.Count > 0)
            {
                // Assigning here goes through the SelectedFormat setter, which calls UpdateOptions
                // again with resetFormats false. In that nested call the same option is found
                // again, so the setter stops at its SetProperty guard and the recursion ends after
                // one level.
                SelectedFormat = 
                    Formats.FirstOrDefault(f => f?.IsSelected == true) ??
                    Formats[0];
                IsFormatVisible = Formats.Count > 1;
            }
        }

        // Shared setup for designation, media and timeline scripts. TScript is only used to count
        // matching records for the single-file rule. The remaining flags depend on the concrete
        // format's text, TextMap or XML kind.
        protected void UpdateDesignationOptions<TScript>(
            bool resetFormats, ExportFormat format) 
            where TScript : IScriptRecord
        {
            // TextMap output is grouped with plain text here, so both take part in the single-file
            // choice. Only plain text gets the designation options below.
            var isPlainText =
                format.IsPlainTextFormat() ||
                format.IsTextMapFormat();
            // Zero or one script of this type counts as all required. Example: with one
            // DesignationScript and a text format, single output is forced and its checkbox is
            // hidden. With three, the checkbox is shown and not forced. For XML formats both flags
            // stay false whatever the count.
            var isAllRequired = Records.OfType<TScript>().Count() <= 1;
            IsSingleOutputFileForced = isPlainText && isAllRequired;
            IsSingleOutputFileOptionVisible = isPlainText && !isAllRequired;
            HasDesignationOptions = format.IsPlainTextFormat();
            IsFilenameFormatVisible = true;
            // Both XML flags are set together, so HasScriptXmlOptions turns true for any XML
            // script format, whichever family it belongs to.
            if (format.IsXmlFormat())
            {
                HasMediaScriptXmlOptions = true;
                HasDesignationScriptXmlOptions = true;
            }
            if (resetFormats)
            {
                // The else branch at the end catches every format that is neither a designation
                // nor a timeline script. Among the callers in this class that leaves only the
                // media script family.
                if (format.IsDesignationScript())
                {
                    Formats.SetItems(ReadOnlyArray.AsReadOnlyArray(
                        Option.Create(
                            name: "Designation Text File", 
                            value: ExportFormat.DesignationScriptsAsText,
                            isSelected: format == ExportFormat.DesignationScriptsAsText),
                        Option.Create(
                            name: "Designation XML File", 
                            value: ExportFormat.DesignationScriptsAsXml,
                            isSelected: format == ExportFormat.DesignationScriptsAsXml),
                        Option.Create(
                            name: "TextMap Annotations File (CSV)", 
                            value: ExportFormat.DesignationScriptsAsTextMap,
                            isSelected: format == ExportFormat.DesignationScriptsAsTextMap)));
                }
                // Timeline scripts are written as XML only.
                else if (format.IsTimelineScript())
                {
                    Formats.SetItems(Option.Create(
                            name: "Timeline Script XML File",
                            value: ExportFormat.TimelineScriptsAsXml,
                            isSelected: format == ExportFormat.TimelineScriptsAsXml));
                }
                else
                {
                    // Mirrors the designation list with media script values. The TextMap entry's
                    // label is the same as in the designation list, but its value differs.
                    Formats.SetItems(ReadOnlyArray.AsReadOnlyArray(
                        Option.Create(
                            name: "Media Script Text File", 
                            value: ExportFormat.MediaScriptsAsText,
                            isSelected: format == ExportFormat.MediaScriptsAsText),
                        Option.Create(
                            name: "Media Script XML File", 
                            value: ExportFormat.MediaScriptsAsXml,
                            isSelected: format == ExportFormat.MediaScriptsAsXml),
                        Option.Create(
                            name: "TextMap Annotations File (CSV)", 
                            value: ExportFormat.MediaScriptsAsTextMap,
                            isSelected: format == ExportFormat.MediaScriptsAsTextMap)));
                }
            }
        }

        // Returns false, after showing a warning dialog, when the dialog must stay open. The
        // folder check comes first, so an unusable path is reported even for exhibit lists with no
        // checkboxes ticked.
        protected override async Task<bool> ValidateYesResult()
        {
            // Ensure output folder exists or can be created
            if (!ViewModelContext.FileManager.IsFolderValidOrCreateable(OutputFolderPath))
            {
                await NavigationService.ShowWarningDialog(
                    "Please use a different output path." + Str.Nl2 +
                    "The exported files can't be saved to the location specified.",
                    title: "Error");
                return false;
            }

            // A null selection makes the comparison false, so exhibit-list rules apply only when
            // the chosen concrete format is an exhibit list. Every other format passes once the
            // folder check succeeds.
            var format = SelectedFormat;
            if (format?.Value.IsExhibitList() == true)
            {
                // Ensure at least one exhibit type selected
                if (!IncludeDocumentsInExhibitList && 
                    !IncludePagesInExhibitList && 
                    !IncludeAnnotationsInExhibitList && 
                    !IncludeAudiovisualsInExhibitList && 
                    !IncludeTranscriptsInExhibitList &&
                    !IncludeDesignationListsInExhibitList &&
                    !IncludeMediaScriptsInExhibitList)
                {
                    await NavigationService.ShowWarningDialog(
                        "Please choose at least one exhibit type to include in the export.",
                        title: "Error");
                    return false;
                }

                // Ensure some type of identifier will be included
                if (!IncludeMediaIdsInExhibitList && 
                    !IncludeNamesInExhibitList &&
                    !IncludeBatesNumbersInExhibitList)
                {
                    await NavigationService.ShowWarningDialog(
                        "Please choose at least one valid media identifier (ID, name, and/or Bates) to include in the export.",
                        title: "Error");
                    return false;
                }
            }
            return true;
        }

        // Runs the base step first, then copies each dialog option into Settings, mirroring the
        // loads in OnViewAppearing, so the next opening shows the same choices.
        protected override async Task OnYesResult()
        {
            await base.OnYesResult();

            Settings.IncludeSubnotebooks = IncludeSubnotebooks;
            Settings.IncludeAnnotationsInNotebooks = IncludeAnnotationsInNotebooks;
            Settings.IncludeDesignationListsInNotebooks = IncludeDesignationListsInNotebooks;
            Settings.IncludeMediaScriptsInNotebooks = IncludeMediaScriptsInNotebooks;
            Settings.IncludeDocumentsInNotebooks = IncludeDocumentsInNotebooks;
            Settings.IncludeAudiovisualsInNotebooks = IncludeAudiovisualsInNotebooks;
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
            // With no line format selected, the stored value is written back unchanged instead of
            // being cleared.
            Settings.DesignationLineFormat = 
                SelectedDesignationLineFormat?.Value ?? 
                Settings.DesignationLineFormat;
            Settings.OpenOutputFolder = OpenOutputFolder;
            // Only the family that the chosen format belongs to has its stored format updated, so
            // the remembered choices for other families are kept. The pattern match also skips
            // this whole block when nothing is selected.
            if (SelectedFormat?.Value is ExportFormat formatValue)
            {
                if (formatValue.IsDesignationScript())
                    Settings.DesignationScriptFormat = 
                        SelectedFormat?.Value ??
                        Settings.DesignationScriptFormat;
                if (formatValue.IsMediaScript())
                    Settings.MediaScriptFormat = 
                        SelectedFormat?.Value ??
                        Settings.MediaScriptFormat;
                if (formatValue.IsTimelineScript())
                    Settings.TimelineScriptFormat = formatValue;
                if (formatValue.IsNotebook())
                    Settings.NotebookFormat = 
                        SelectedFormat?.Value ??
                        Settings.NotebookFormat;
                // Writes the backing field directly, not through Format. The setter would rerun
                // UpdateOptions with resetFormats true and rebuild Formats while the dialog is
                // closing.
                _format = formatValue;
            }
        }

        // Loads the persisted options first, then rebuilds the format list, then restores the
        // remembered concrete format for the current family. The rebuild has to come after the
        // loads because it reads Records and the current format, not these flags.
        protected override void OnViewAppearing()
        {
            IncludeSubnotebooks = Settings.IncludeSubnotebooks;
            IncludeAnnotationsInNotebooks = Settings.IncludeAnnotationsInNotebooks;
            IncludeDocumentsInNotebooks = Settings.IncludeDocumentsInNotebooks;
            IncludeAudiovisualsInNotebooks = Settings.IncludeAudiovisualsInNotebooks;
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
            // Load order matters because of the coupled setters. If Settings has pages, Bates on
            // and media IDs off, the Bates line turns media IDs on, and the media ID line then
            // turns it off and clears Bates again, so Bates ends up false.
            IncludePagesInExhibitList = Settings.IncludePagesInExhibitList;
            IncludeAnnotationsInExhibitList = Settings.IncludeAnnotationsInExhibitList;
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
            // Returns null when no entry matches the stored value. OnYesResult then keeps the
            // stored value because of its fallback.
            SelectedDesignationLineFormat = DesignationLineFormats.FirstOrDefault(
                f => f?.Value == Settings.DesignationLineFormat);
            OpenOutputFolder = Settings.OpenOutputFolder;
            SingleOutputFile = Settings.OutputSingleFile;

            // Update options and set the persisted selected dialog format, such that 
            //  when a user selects another file format option (e.g. you select 
            //  DesignationListAsText in one modal invokation and then re-invoke) the 
            //  same selection is reflected
            base.OnViewAppearing();
            UpdateOptions(resetFormats: true);

            // Starts from whatever UpdateOptions selected and replaces it with the list entry for
            // the family's stored format. If the stored value isn't in the list, FirstOrDefault
            // returns null and the fallback below picks the first entry.
            var currentFormat = SelectedFormat;
            if (Format.IsDesignationScript())
                currentFormat = Formats.FirstOrDefault(f => f?.Value == Settings.DesignationScriptFormat);
            if (Format.IsMediaScript())
                currentFormat = Formats.FirstOrDefault(f => f?.Value == Settings.MediaScriptFormat);
            if (Format.IsTimelineScript())
                currentFormat = Formats.FirstOrDefault(f => f?.Value == Settings.TimelineScriptFormat);
            if (Format.IsNotebook())
                currentFormat = Formats.FirstOrDefault(f => f?.Value == Settings.NotebookFormat);
            // With an empty Formats list, as for transcripts, this assigns null.
            SelectedFormat = currentFormat ?? Formats.FirstOrDefault();
        }

        // The concrete format within the current family. Setting it marks exactly the matching
        // entries in Formats as selected and refreshes the visibility flags without rebuilding the
        // list.
        public Option<ExportFormat>? SelectedFormat
        {
            get => _selectedFormat;
            set
            {
                // SetProperty reports whether the value changed. Returning early on no change is
                // what stops the nested call from UpdateOptions from recursing again.
                if (!Notifier.SetProperty(ref _selectedFormat, value))
                    return;
                // Matching is by value, not by reference, so IsSelected stays right for entries
                // with the same format value. A null value deselects every entry.
                foreach (var format in Formats.WhereNotNull())
                    format.IsSelected = format.Value == value?.Value;
                // Passes false so Formats isn't cleared while this selection is still one of its
                // entries.
                UpdateOptions(resetFormats: false);
                OnPropertyChanged(nameof(SelectedFormat));
            }
        }
        private Option<ExportFormat>? _selectedFormat = null;

        // Keeps the IsSelected flags of DesignationLineFormats in step with the chosen entry. It
        // has no effect on the other option groups.
        public Option<DesignationLineFormat>? SelectedDesignationLineFormat
        {
            get => _selectedDesignationLineFormat;
            set
            {
                if (!Notifier.SetProperty(ref _selectedDesignationLineFormat, value))
                    return;
                foreach (var format in DesignationLineFormats.WhereNotNull())
                    format.IsSelected = format.Value == value?.Value;
                OnPropertyChanged(nameof(SelectedDesignationLineFormat));
            }
        }
        private Option<DesignationLineFormat>? _selectedDesignationLineFormat = null;

        // The requested export family. Changing it rebuilds Formats and every option group through
        // UpdateOptions with resetFormats true. Setting the same value again does nothing.
        public ExportFormat Format
        {
            get => _format;
            set 
            {
                if (!Notifier.SetProperty(ref _format, value))
                    return;
                UpdateOptions(resetFormats: true);
                OnPropertyChanged(nameof(Format));
            }
        }
        private ExportFormat _format;

        public bool HasNoOptions
        {
            get => _hasNoOptions;
            set => Notifier.SetProperty(ref _hasNoOptions, value);
        }
        private bool _hasNoOptions = false;

        public bool IsFormatVisible
        {
            get => _isFormatVisible;
            set => Notifier.SetProperty(ref _isFormatVisible, value);
        }
        private bool _isFormatVisible = false;

        public bool IsFilenameFormatVisible
        {
            get => _isFilenameFormatVisible;
            set => Notifier.SetProperty(ref _isFilenameFormatVisible, value);
        }
        private bool _isFilenameFormatVisible = false;

        public bool IsSingleOutputFileOptionVisible
        {
            get => _isSingleOutputFileOptionVisible;
            set => Notifier.SetProperty(ref _isSingleOutputFileOptionVisible, value);
        }
        private bool _isSingleOutputFileOptionVisible = false;

        // HasAdvancedOptions is computed from this flag, so it is notified here along with the
        // flag itself.
        public bool IsIncludeNotebookPackageOptionsVisible
        {
            get => _isIncludeNotebookPackageOptionsVisible;
            set
            {
                if (!Notifier.SetProperty(ref _isIncludeNotebookPackageOptionsVisible, value))
                    return;
                OnPropertyChanged(nameof(HasAdvancedOptions));
                OnPropertyChanged(nameof(IsIncludeNotebookPackageOptionsVisible));
            }
        }
        private bool _isIncludeNotebookPackageOptionsVisible = false;

        // HasScriptXmlOptions is derived from this flag and from HasMediaScriptXmlOptions, so
        // changing either one notifies it.
        public bool HasDesignationScriptXmlOptions
        {
            get => _hasDesignationScriptXmlOptions;
            set
            {
                if (!Notifier.SetProperty(ref _hasDesignationScriptXmlOptions, value))
                    return;
                OnPropertyChanged(nameof(HasScriptXmlOptions));
                OnPropertyChanged(nameof(HasDesignationScriptXmlOptions));
            }
        }
        private bool _hasDesignationScriptXmlOptions = false;

        public bool HasMediaScriptXmlOptions
        {
            get => _hasMediaScriptXmlOptions;
            set
            {
                if (!Notifier.SetProperty(ref _hasMediaScriptXmlOptions, value))
                    return;
                OnPropertyChanged(nameof(HasScriptXmlOptions));
                OnPropertyChanged(nameof(HasMediaScriptXmlOptions));
            }
        }
        private bool _hasMediaScriptXmlOptions = false;

        // True when either XML group is on. UpdateDesignationOptions always sets both flags
        // together, so in practice the two move as one.
        public bool HasScriptXmlOptions => 
            HasMediaScriptXmlOptions || HasDesignationScriptXmlOptions;

        public bool IncludeSubnotebooks
        {
            get => _includeSubnotebooks;
            set => Notifier.SetProperty(ref _includeSubnotebooks, value);
        }
        private bool _includeSubnotebooks = false;

        public bool IncludeAnnotationsInNotebooks
        {
            get => _includeAnnotationsInNotebooks;
            set => Notifier.SetProperty(ref _includeAnnotationsInNotebooks, value);
        }
        private bool _includeAnnotationsInNotebooks = false;

        public bool IncludeDesignationListsInNotebooks
        {
            get => _includeDesignationListsInNotebooks;
            set => Notifier.SetProperty(ref _includeDesignationListsInNotebooks, value);
        }
        private bool _includeDesignationListsInNotebooks = false;

        public bool IncludeMediaScriptsInNotebooks
        {
            get => _includeMediaScriptsInNotebooks;
            set => Notifier.SetProperty(ref _includeMediaScriptsInNotebooks, value);
        }
        private bool _includeMediaScriptsInNotebooks = false;

        public bool IncludeDocumentsInNotebooks
        {
            get => _includeDocumentsInNotebooks;
            set => Notifier.SetProperty(ref _includeDocumentsInNotebooks, value);
        }
        private bool _includeDocumentsInNotebooks = false;

        public bool IncludeAudiovisualsInNotebooks
        {
            get => _includeAudiovisualsInNotebooks;
            set => Notifier.SetProperty(ref _includeAudiovisualsInNotebooks, value);
        }
        private bool _includeAudiovisualsInNotebooks = false;

        public bool IncludeAnnotationsInScenes
        {
            get => _includeAnnotationsInScenes;
            set => Notifier.SetProperty(ref _includeAnnotationsInScenes, value);
        }
        private bool _includeAnnotationsInScenes = false;

        public bool IncludeTranscriptsInScenes
        {
            get => _includeTranscriptsInScenes;
            set => Notifier.SetProperty(ref _includeTranscriptsInScenes, value);
        }
        private bool _includeTranscriptsInScenes = false;

        // Set by UpdateOptions when only one matching record exists. It is separate from
        // SingleOutputFile, which holds the user's own choice and the persisted setting.
        public bool IsSingleOutputFileForced
        {
            get => _isSingleOutputFileForced;
            set => Notifier.SetProperty(ref _isSingleOutputFileForced, value);
        }
        private bool _isSingleOutputFileForced = false;

        public bool SingleOutputFile
        {
            get => _singleOutputFile;
            set => Notifier.SetProperty(ref _singleOutputFile, value);
        }
        private bool _singleOutputFile = false;

        public bool IsAdvancedOptionsVisible
        {
            get => _isAdvancedOptionsVisible;
            set => Notifier.SetProperty(ref _isAdvancedOptionsVisible, value);
        }
        private bool _isAdvancedOptionsVisible = false;

        public bool HasDesignationOptions
        {
            get => _hasDesignationOptions;
            set => Notifier.SetProperty(ref _hasDesignationOptions, value);
        }
        private bool _hasDesignationOptions = false;

        public bool HasExhibitListOptions
        {
            get => _hasExhibitListOptions;
            set => Notifier.SetProperty(ref _hasExhibitListOptions, value);
        }
        private bool _hasExhibitListOptions = false;

        public bool IncludeDesignationListsInExhibitList
        {
            get => _includeDesignationListsInExhibitList;
            set => Notifier.SetProperty(ref _includeDesignationListsInExhibitList, value);
        }
        private bool _includeDesignationListsInExhibitList = false;

        public bool IncludeMediaScriptsInExhibitList
        {
            get => _includeMediaScriptsInExhibitList;
            set => Notifier.SetProperty(ref _includeMediaScriptsInExhibitList, value);
        }
        private bool _includeMediaScriptsInExhibitList = false;

        public bool IncludeTranscriptsInExhibitList
        {
            get => _includeTranscriptsInExhibitList;
            set => Notifier.SetProperty(ref _includeTranscriptsInExhibitList, value);
        }
        private bool _includeTranscriptsInExhibitList = false;

        public bool IncludeAudiovisualsInExhibitList
        {
            get => _includeAudiovisualsInExhibitList;
            set => Notifier.SetProperty(ref _includeAudiovisualsInExhibitList, value);
        }
        private bool _includeAudiovisualsInExhibitList = false;

        public bool IncludeDocumentsInExhibitList
        {
            get => _includeDocumentsInExhibitList;
            set => Notifier.SetProperty(ref _includeDocumentsInExhibitList, value);
        }
        private bool _includeDocumentsInExhibitList = false;

        public bool IncludePageCountsInExhibitList
        {
            get => _includePageCountsInExhibitList;
            set => Notifier.SetProperty(ref _includePageCountsInExhibitList, value);
        }
        private bool _includePageCountsInExhibitList = false;

        // Clearing pages also clears Bates numbers, which keep the rule that Bates output requires
        // both pages and media IDs.
        public bool IncludePagesInExhibitList
        {
            get => _includePagesInExhibitList;
            set
            {
                if (!Notifier.SetProperty(ref _includePagesInExhibitList, value))
                    return;
                // Only the change to false cascades. Setting Bates back to true afterwards turns
                // pages on again through the Bates setter.
                if (value == false)
                    IncludeBatesNumbersInExhibitList = false;
                OnPropertyChanged(nameof(IncludePagesInExhibitList));
            }
        }
        private bool _includePagesInExhibitList = false;

        public bool IncludeAnnotationsInExhibitList
        {
            get => _includeAnnotationsInExhibitList;
            set => Notifier.SetProperty(ref _includeAnnotationsInExhibitList, value);
        }
        private bool _includeAnnotationsInExhibitList = false;

        // Turning Bates on forces pages and media IDs on. Those setters don't react to true, so
        // the cascade stops there. Turning Bates off leaves the other two as they are.
        public bool IncludeBatesNumbersInExhibitList
        {
            get => _includeBatesNumbersInExhibitList;
            set
            {
                if (!Notifier.SetProperty(ref _includeBatesNumbersInExhibitList, value))
                    return;
                if (value == true)
                {
                    IncludePagesInExhibitList = true;
                    IncludeMediaIdsInExhibitList = true;
                }
                OnPropertyChanged(nameof(IncludeBatesNumbersInExhibitList));
            }
        }
        private bool _includeBatesNumbersInExhibitList = false;

        public bool IncludeNamesInExhibitList
        {
            get => _includeNamesInExhibitList;
            set => Notifier.SetProperty(ref _includeNamesInExhibitList, value);
        }
        private bool _includeNamesInExhibitList = false;

        // Clearing media IDs also clears Bates, the same way the pages setter does. Example: with
        // pages, IDs and Bates all on, unticking IDs leaves only pages on.
        public bool IncludeMediaIdsInExhibitList
        {
            get => _includeMediaIdsInExhibitList;
            set
            {
                if (!Notifier.SetProperty(ref _includeMediaIdsInExhibitList, value))
                    return;
                if (value == false)
                    IncludeBatesNumbersInExhibitList = false;
                OnPropertyChanged(nameof(IncludeMediaIdsInExhibitList));
            }
        }
        private bool _includeMediaIdsInExhibitList = false;

        public bool IncludeOnlyAdmittedMediaInExhibitList
        {
            get => _includeOnlyAdmittedMediaInExhibitList;
            set => Notifier.SetProperty(ref _includeOnlyAdmittedMediaInExhibitList, value);
        }
        private bool _includeOnlyAdmittedMediaInExhibitList = false;

        public bool IncludeAdmittedDateInExhibitList
        {
            get => _includeAdmittedDateInExhibitList;
            set => Notifier.SetProperty(ref _includeAdmittedDateInExhibitList, value);
        }
        private bool _includeAdmittedDateInExhibitList = false;

        public bool IncludeOnlyNotebookContentsInExhibitList
        {
            get => _includeOnlyNotebookContentsInExhibitList;
            set => Notifier.SetProperty(ref _includeOnlyNotebookContentsInExhibitList, value);
        }
        private bool _includeOnlyNotebookContentsInExhibitList = false;

        // Set by UpdateOptions only for the TranscriptsAsText format. It shows the four transcript
        // text options below, which are saved whatever their visibility.
        public bool IsTranscriptTextExport
        {
            get => _isTranscriptTextExport;
            set => Notifier.SetProperty(ref _isTranscriptTextExport, value);
        }
        private bool _isTranscriptTextExport = false;

        public bool IncludeLineNumbersInTranscriptTextExport
        {
            get => _includeLineNumbersInTranscriptTextExport;
            set => Notifier.SetProperty(ref _includeLineNumbersInTranscriptTextExport, value);
        }
        private bool _includeLineNumbersInTranscriptTextExport = false;

        public bool IncludePageNumbersInTranscriptTextExport
        {
            get => _includePageNumbersInTranscriptTextExport;
            set => Notifier.SetProperty(ref _includePageNumbersInTranscriptTextExport, value);
        }
        private bool _includePageNumbersInTranscriptTextExport = false;

        public bool IncludePageBreaksInTranscriptTextExport
        {
            get => _includePageBreaksInTranscriptTextExport;
            set => Notifier.SetProperty(ref _includePageBreaksInTranscriptTextExport, value);
        }
        private bool _includePageBreaksInTranscriptTextExport = false;

        public bool IncludeTimestampsInTranscriptTextExport
        {
            get => _includeTimestampsInTranscriptTextExport;
            set => Notifier.SetProperty(ref _includeTimestampsInTranscriptTextExport, value);
        }
        private bool _includeTimestampsInTranscriptTextExport = false;

        // Only the notebook package group counts as advanced here, so advanced options exist only
        // when the Notebook Package format is selected.
        public bool HasAdvancedOptions => IsIncludeNotebookPackageOptionsVisible;
    }
}
