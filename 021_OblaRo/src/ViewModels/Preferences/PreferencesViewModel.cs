/*
 * Backs the settings dialog. It holds nine settings groups, an accordion of panes and sections in
 * which at most one node is highlighted, a settings search over entries gathered from the groups,
 * and import and export of settings packages. When the view appears, every group is hidden, shown
 * again and reloaded, and then a pane is selected, preferring the pane named by a pending search
 * result. When the view closes, the selection is cleared and the groups are disabled. Saving walks
 * every group in a fixed order, settles where the settings file lives, and then writes the app
 * settings. Import and export each hold the current case, if one is open, for the whole operation
 * and release it at the end.
 */
using System.Collections;
using System.ComponentModel;
using System.IO;
using OblaRo.Collections;
using OblaRo.Commands;
using OblaRo.Data;
using OblaRo.Extensions;
using OblaRo.IO;
using OblaRo.IO.Packaging;
using OblaRo.Logging;
using OblaRo.Messaging;
using OblaRo.Models;
using OblaRo.Services;
using OblaRo.Settings;
using OblaRo.Transcripts;
using OblaRo.ViewModels.IO;

namespace OblaRo.ViewModels.Preferences;

[ServiceRegistration(CreationPolicy.PerDependency, typeof(IPreferencesViewModel))]
public class PreferencesViewModel : DialogViewModelBase, IPreferencesViewModel
{
    #region Fields

    /// <summary>
    /// Holds the groups in the order they are saved, reloaded, dirty-checked and searched. The
    /// constructor fixes this order and nothing changes it afterwards.
    /// </summary>
    private readonly IReadOnlyCollection<IPreferencesSettingsViewModel> _models;
    /// <summary>
    /// Called once per import or export, so each run starts from a new options dialog with fresh
    /// checkbox state.
    /// </summary>
    private readonly Func<IO.IImportExportSettingsViewModel> _importExportModelFactory;
    /// <summary>
    /// Holds one pane per entry in PreferencesLayout.Panes, in that order. This is also the order
    /// used by search results and by first-pane selection.
    /// </summary>
    private readonly IReadOnlyList<PreferencesPane> _panes;
    private PreferencesPane _selectedPane;
    private bool _isReady;
    private PreferencesSection _selectedSection;
    private bool _isSearching;
    /// <summary>
    /// Holds the flattened search entries from every group. It is built on the first search and
    /// reused for the life of this instance.
    /// </summary>
    private IReadOnlyList<PreferencesSearchEntry> _searchIndex;
    private string _searchText = "";
    /// <summary>
    /// Starts as an empty collection so bindings never see null before the first search.
    /// </summary>
    private IReadOnlyList<PreferencesSearchEntry> _searchMatches = [];
    private IReadOnlyList<PreferencesSearchResultNode> _searchResults = [];
    private string _searchStatus = "";

    #endregion


    #region Constructors

    public PreferencesViewModel(
        IGeneralPreferencesViewModel generalModel,
        ICasePreferencesViewModel caseModel,
        IAudiovisualPreferencesViewModel audioVisualModel,
        IDesignationsPreferencesViewModel desigantionsModel,
        IPresentationPreferencesViewModel presentationModel,
        IRegistrationPreferencesViewModel registrationModel,
        IKeyboardPreferencesViewModel keyboardModel,
        IDiagnosticsPreferencesViewModel diagnosticsModel,
        IMediaBarPreferencesViewModel mediaBarModel,
        Func<IO.IImportExportSettingsViewModel> importExportModelFactory,
        ITranscriptToolkit transcriptToolkit, IPreferencesViewModelContext viewModelContext) :
        base(viewModelContext)
    {
        DisplayName = "Settings";

        GeneralModel = generalModel;
        AudiovisualModel = audioVisualModel;
        CaseModel = caseModel;
        DesignationsModel = desigantionsModel;
        PresentationModel = presentationModel;
        RegistrationModel = registrationModel;
        KeyboardModel = keyboardModel;
        DiagnosticsModel = diagnosticsModel;
        MediaBarModel = mediaBarModel;
        TranscriptToolkit = transcriptToolkit;
        _importExportModelFactory = importExportModelFactory;

        // This list order, not the parameter order, decides which group saves and reloads first
        // and the order of entries in the search index.
        _models = [
            GeneralModel,
            MediaBarModel,
            PresentationModel,
            DesignationsModel,
            AudiovisualModel,
            RegistrationModel,
            KeyboardModel,
            CaseModel,
            DiagnosticsModel
        ];

        // Groups start hidden; ShowFirstPane makes them visible when the view appears.
        foreach (var model in _models)
        {
            model.IsVisible = false;
        }

        _panes = PreferencesLayout.Panes.Select(p => new PreferencesPane(p)).ToList();
        // Pane keys are compared ordinally and must be unique, since ToDictionary throws on a
        // repeated key.
        PanesByKey = _panes.ToDictionary(p => p.Key, StringComparer.Ordinal);
    }

    private ITranscriptToolkit TranscriptToolkit { get; }

    #endregion


    #region Properties

    /// <summary>
    /// Narrows the base context to the preferences context, which is the same object the
    /// constructor passed to the base.
    /// </summary>
    public new IPreferencesViewModelContext ViewModelContext => (IPreferencesViewModelContext)base.ViewModelContext;

    public IGeneralPreferencesViewModel GeneralModel { get; }

    public ICasePreferencesViewModel CaseModel { get; }

    public IAudiovisualPreferencesViewModel AudiovisualModel { get; }

    public IDesignationsPreferencesViewModel DesignationsModel { get; }

    public IPresentationPreferencesViewModel PresentationModel { get; }

    public IRegistrationPreferencesViewModel RegistrationModel { get; }

    public IKeyboardPreferencesViewModel KeyboardModel { get; }

    public IDiagnosticsPreferencesViewModel DiagnosticsModel { get; }

    public IMediaBarPreferencesViewModel MediaBarModel { get; }

    public IReadOnlyList<PreferencesPane> Panes => _panes;

    public IReadOnlyDictionary<string, PreferencesPane> PanesByKey { get; }

    /// <summary>
    /// Stays false while the panes are hidden and until ShowFirstPane finishes, including when
    /// ShowFirstPane throws partway.
    /// </summary>
    public bool IsReady
    {
        get => _isReady;
        private set => Notifier.SetProperty(ref _isReady, value);
    }

    public PreferencesPane SelectedPane
    {
        get => _selectedPane;
        set
        {
            // SetProperty reports false when the value is unchanged, so reselecting the current
            // pane does no work.
            if (!Notifier.SetProperty(ref _selectedPane, value))
            {
                return;
            }

            // Only the selected pane stays expanded; assigning null collapses every pane.
            foreach (var pane in _panes)
            {
                pane.IsExpanded = ReferenceEquals(pane, value);
            }

            if (_selectedSection?.Pane is not null && !ReferenceEquals(_selectedSection.Pane, value))
            {
                // A section in another pane is selected; step out of it.
                SelectedSection = null;
            }

            UpdateNodeSelection();
            OnPropertyChanged(nameof(SelectedPane));
        }
    }

    public PreferencesSection SelectedSection
    {
        get => _selectedSection;
        set
        {
            var oldSection = _selectedSection;
            // Captured before the assignment so the previously highlighted section can be cleared.
            if (!Notifier.SetProperty(ref _selectedSection, value))
            {
                return;
            }

            if (oldSection is not null)
            {
                oldSection.IsSelected = false;
            }

            // Selecting a section in another pane moves the pane too. The pane setter then keeps
            // this section, because it already belongs to the new pane. Clearing the section
            // leaves the pane as it was.
            if (value is not null && !ReferenceEquals(value.Pane, _selectedPane))
            {
                SelectedPane = value.Pane;
            }

            UpdateNodeSelection();
            OnPropertyChanged(nameof(SelectedSection));
        }
    }

    /// <summary>
    /// Keeps exactly one node highlighted: the selected section when there is one, otherwise the
    /// selected pane. With neither, nothing is highlighted.
    /// </summary>
    private void UpdateNodeSelection()
    {
        foreach (var pane in _panes)
        {
            pane.IsSelected = _selectedSection is null && ReferenceEquals(pane, _selectedPane);
        }

        if (_selectedSection is not null)
        {
            _selectedSection.IsSelected = true;
        }
    }

    public IReadOnlyCollection<IPreferencesSettingsViewModel> Models => _models;

    /// <summary>
    /// The settings search query. Changing it updates the matching
    /// settings, the match counts on the panes and sections, and the
    /// search results.
    /// </summary>
    public string SearchText
    {
        get => _searchText;
        set
        {
            // Null is stored as an empty string, so the trim in UpdateSearchMatches never sees
            // null. An unchanged query skips recomputing.
            if (Notifier.SetProperty(ref _searchText, value ?? ""))
            {
                UpdateSearchMatches();
            }
        }
    }

    /// <summary>
    /// Every setting matching the query, broad or narrow. Empty until the
    /// query is long enough.
    /// </summary>
    public IReadOnlyList<PreferencesSearchEntry> SearchMatches
    {
        get => _searchMatches;
        private set => Notifier.SetProperty(ref _searchMatches, value);
    }

    /// <summary>
    /// The matching settings whose name or caption matched the query.
    /// </summary>
    public IReadOnlyList<PreferencesSearchEntry> SearchMarkedEntries { get; private set; } = [];

    /// <summary>
    /// The keys of the sections holding a match at column depth or deeper.
    /// </summary>
    public IReadOnlySet<string> SearchMarkedSectionKeys { get; private set; } = new HashSet<string>();

    /// <summary>
    /// The settings search results, hierarchical: a node per pane and
    /// category, with the matching settings beneath them. Empty until the
    /// query is long enough.
    /// </summary>
    public IReadOnlyList<PreferencesSearchResultNode> SearchResults
    {
        get => _searchResults;
        private set => Notifier.SetProperty(ref _searchResults, value);
    }

    /// <summary>
    /// True while the query has enough text to filter with; gates the
    /// results view.
    /// </summary>
    public bool IsSearching
    {
        get => _isSearching;
        private set => Notifier.SetProperty(ref _isSearching, value);
    }

    /// <summary>
    /// A line reporting the search: a count of the matching settings.
    /// Empty while the query is too short.
    /// </summary>
    public string SearchStatus
    {
        get => _searchStatus;
        private set => Notifier.SetProperty(ref _searchStatus, value);
    }

    #endregion


    #region Commands

    /// <summary>
    /// Starts the reset without awaiting it; failures of the task are passed to HandleFaulted with
    /// the app-state log aspect.
    /// </summary>
    public void Reset()
    {
        ResetAll()
            .HandleFaulted(LogAspect.AppState);
    }

    /// <summary>
    /// Clears the settings search query to leave search mode.
    /// </summary>
    public void ClearSearch()
    {
        SearchText = string.Empty;
    }

    /// <summary>
    /// The settings search result to navigate to. Its pane is selected when
    /// the view appears; ConsumeNavigationTarget hands it out once.
    /// </summary>
    public PreferencesSearchEntry PendingNavigationTarget { get; set; }

    /// <summary>
    /// Hands the pending target out once; a second call returns null until a new target is set.
    /// </summary>
    public PreferencesSearchEntry ConsumeNavigationTarget()
    {
        var target = PendingNavigationTarget;
        PendingNavigationTarget = null;
        return target;
    }

    public async Task Import()
    {
        // Holds the open case, if any, for the whole import. The finally block disposes the hold
        // whether the import finishes, aborts or throws.
        var hasCase = ViewModelContext.Case.TryHold(out var caseContext);
        try
        {
            string exportsFolder = null;
            // Without a case the open dialog gets no start folder. With one, the case's exports
            // folder is created first so the dialog can start there.
            if (hasCase)
            {
                exportsFolder = caseContext.CasePaths.ExportsFolder;
                ViewModelContext.FileManager.EnsureFolder(exportsFolder);
            }

            var result = await NavigationService.ShowOpenFileDialog(
                new FileFilter("Settings Package", "ocp"),
                exportsFolder,
                "Select Package to Import");

            // A cancelled file dialog ends the import before anything is extracted; after that,
            // only the first selected path is used.
            if (!result.Result)
            {
                return;
            }

            var inputPath = result.Paths[0];
            // Failures in the three import parts are collected here rather than thrown, so one bad
            // part does not stop the others and Reload still runs.
            var errors = new List<Exception>();

            string caseHighlightersPath = null;
            string caseSettingsPath = null;
            string preferencesPath = null;

            bool reloadCaseSettings = false;
            var serializer = new JsonSerializer();
            var package = new PackageFile(inputPath, OblaRoContext.FileManager);
            // The package is unpacked to a temporary folder that is released when this using block
            // ends, so every read of the extracted files must happen inside it.
            using (var pkg = await package.ExtractToTempFolder())
            {
                var manifest = pkg.LoadManifest();
                // A missing manifest leaves all three paths null, so the options dialog offers
                // nothing to import.
                if (manifest != null)
                {
                    // If the manifest lists the same kind twice, the later entry wins.
                    // CombineWithinFolder yields null for a path leaving the package folder, so
                    // such an entry behaves as absent.
                    foreach (var entry in manifest.Entries)
                    {
                        switch (entry)
                        {
                            case AppSettingsEntry x:
                                preferencesPath = CombineWithinFolder(OblaRoContext.FileManager, pkg.Path, x.RelativePath);
                                break;
                            case CaseHighlighterEntry x:
                                caseHighlightersPath = CombineWithinFolder(OblaRoContext.FileManager, pkg.Path, x.RelativePath);
                                break;
                            case CaseSettingsEntry x:
                                caseSettingsPath = CombineWithinFolder(OblaRoContext.FileManager, pkg.Path, x.RelativePath);
                                break;
                        }
                    }
                }

                // Creates a new options dialog for this run; its Can flags decide which parts are
                // offered.
                var vm = _importExportModelFactory();
                vm.DisplayName = "Import Settings";

                vm.Prompt = "Include in Import";
                vm.YesOkCaption = "Begin Import";

                // Each part can be chosen only when the package carries it, and it is preselected
                // whenever it can be chosen.
                vm.CanIncludeCaseHighlighters = caseHighlightersPath != null;
                vm.IncludeCaseHighlighters = caseHighlightersPath != null;

                vm.CanIncludeCasePaths = caseSettingsPath != null;
                vm.IncludeCasePaths = caseSettingsPath != null;

                vm.CanIncludePreferences = preferencesPath != null;
                vm.IncludePreferences = preferencesPath != null;

                var importResult = await vm.ShowDialog();
                // Anything but Yes abandons the import with nothing applied.
                if (importResult != DialogResult.Yes)
                {
                    return; // Abort
                }

                // Highlighters and case settings need an open case. When none is held, a ticked
                // option is skipped without recording an error.
                if (vm.IncludeCaseHighlighters && hasCase)
                {
                    try
                    {
                        var json = File.ReadAllText(caseHighlightersPath);
                        var value = serializer.Deserialize(json);
                        if (value.TryCreateInstance(out var instance))
                        {
                            // Items that are not Highlighter are dropped and the rest are sorted
                            // by Id. A value that is not enumerable yields an empty list. When
                            // TryCreateInstance fails, nothing is saved and no error is recorded.
                            var highlighters = (instance as IEnumerable)?.OfType<Highlighter>()
                                .OrderBy(h => h.Id)
                                .ToReadOnly() ?? ReadOnlyArray<Highlighter>.Empty;

                            await TranscriptToolkit.SaveHighlighters(highlighters,
                                new OkCancelCaptionConfig() { CancelCaption = "Cancel", YesOkCaption = "Continue" }, caseContext!);
                        }
                    }
                    catch (Exception ex)
                    {
                        errors.Add(ex);
                    }
                }

                // The choice is remembered as the next default only when the option was offered,
                // so a package lacking this part leaves the stored default untouched. The same
                // rule holds for the other two parts below.
                if (vm.CanIncludeCaseHighlighters)
                {
                    OblaRoContext.AppSettings.Import.IncludeCaseHighlightersInSettings = vm.IncludeCaseHighlighters;
                }

                if (vm.IncludeCasePaths && hasCase)
                {
                    try
                    {
                        // Set before reading, so case settings are reloaded even when this part
                        // fails partway.
                        reloadCaseSettings = true;

                        var json = File.ReadAllText(caseSettingsPath);
                        var value = serializer.Deserialize(json);
                        if (value.TryCreateInstanceAs(typeof(CaseSettings), out var instance) && instance is CaseSettings settings)
                        {
                            // Copies the imported values onto the case's live settings object,
                            // then writes the case properties back through the repository.
                            settings.CopyTo(caseContext!.CaseProperties.Settings, false);
                            await caseContext.Repository.Write(r => r.Update(caseContext.CaseProperties));
                        }
                        else
                        {
                            // A value that does not build a CaseSettings is reported through the
                            // collected error list.
                            throw new Exception("Invalid case settings.");
                        }
                    }
                    catch (Exception ex)
                    {
                        errors.Add(ex);
                    }
                }

                if (vm.CanIncludeCasePaths)
                {
                    OblaRoContext.AppSettings.Import.IncludeCasePathsInSettings = vm.IncludeCasePaths;
                }

                // Preferences are imported whether or not a case is open.
                if (vm.IncludePreferences)
                {
                    try
                    {
                        // The recent-case list is captured before the file is swapped and restored
                        // after loading, so the imported file does not replace it.
                        var recentCasePaths = OblaRoContext.AppSettings.General.RecentCasePaths.ReadOnly;

                        var path = OblaRoContext.FileManager.Paths.LocalSettings;
                        // Replaces the local settings file with the package copy, keeping the
                        // previous file beside it with a .bkp suffix, then reloads the app
                        // settings from disk.
                        ViewModelContext.FileManager.Replace(preferencesPath, path, path + ".bkp");
                        await OblaRoContext.AppSettings.Load();

                        OblaRoContext.AppSettings.General.RecentCasePaths.SetItems(recentCasePaths);
                    }
                    catch (Exception ex)
                    {
                        errors.Add(ex);
                    }
                }

                if (vm.CanIncludePreferences)
                {
                    OblaRoContext.AppSettings.Import.IncludePreferencesInSettings = vm.IncludePreferences;
                }
            }

            // Runs after the temporary folder is released and even when some parts failed. It
            // passes true only if importing case settings was attempted.
            await Reload(reloadCaseSettings);

            if (errors.Count > 0)
            {
                // Logs all collected failures together as one exception.
                Log.Handle(errors.AsReadOnlyArray().ToException(), LogAspect.ViewModel);
            }
        }
        finally
        {
            caseContext?.Dispose();
        }
    }

    public async Task Export()
    {
        // As in Import, the case is held for the whole export and released in the finally block.
        var hasCase = ViewModelContext.Case.TryHold(out var caseContext);
        try
        {
            bool dirty = false;
            // Any group with unsaved edits makes the export ask to save first, so the exported
            // content matches what has been saved.
            foreach (var model in _models)
            {
                dirty |= await model.IsDirty();
            }

            if (dirty)
            {
                var mb = MessageBox.QuestionWithCancel(
                    $"Some settings have changed but have not been saved.{Str.Nl2}These changes will be saved before exporting.",
                    "Export Settings", "Save and Continue");

                if (await NavigationService.ShowMessageDialog(mb) != DialogResult.Yes)
                {
                    return;
                }

                // SaveChanges also runs the base yes-result step and posts the saved notice.
                await SaveChanges();

                dirty = false;
                foreach (var model in _models)
                {
                    dirty |= await model.IsDirty();
                }
            }

            var vm = _importExportModelFactory();
            vm.DisplayName = "Export Settings";

            vm.Prompt = "Include in Export";
            vm.YesOkCaption = "Begin Export";

            // Case parts are offered only with an open case. Defaults come from the choices
            // remembered by earlier imports and exports.
            vm.CanIncludeCaseHighlighters = hasCase;
            vm.IncludeCaseHighlighters = hasCase && OblaRoContext.AppSettings.Import.IncludeCaseHighlightersInSettings;

            vm.CanIncludeCasePaths = hasCase;
            vm.IncludeCasePaths = hasCase && OblaRoContext.AppSettings.Import.IncludeCasePathsInSettings;

            vm.CanIncludePreferences = true;
            vm.IncludePreferences = OblaRoContext.AppSettings.Import.IncludePreferencesInSettings;

            var exportResult = await vm.ShowDialog();
            if (exportResult != DialogResult.Yes)
            {
                return; // Abort
            }

            // The default file name stamps the local time to the minute, as year-month-day then
            // hour and minute, followed by the .ocp extension.
            var exportFileName = "OblaRo-Settings-" + DateTime.Now.ToString("yyyy-MM-dd-HHmm") + ".ocp";
            var initialPath = exportFileName;

            // With a case, the save dialog starts in the case's exports folder, which is created
            // first if needed; otherwise the dialog gets the bare file name.
            if (hasCase)
            {
                initialPath = Path.Combine(caseContext!.CasePaths.ExportsFolder, exportFileName);
                ViewModelContext.FileManager.EnsureFolder(Path.GetDirectoryName(initialPath));
            }

            var result = await NavigationService.ShowSaveFileDialog(
                new FileFilter("Settings Package", "ocp"),
                initialPath,
                "Export Settings to Package");

            if (!result.Result)
            {
                return;
            }

            var folderPath = Path.GetDirectoryName(result.Paths[0]);
            var packageFileName = Path.GetFileName(result.Paths[0]);
            // Confirms the chosen path through the file manager with invalid characters sanitised.
            // Later steps write to the path it returns, not to the dialog's path.
            var outputResult = await OblaRoContext.FileManager.ConfirmOutputFilePath(folderPath, packageFileName,
                ignoreMissingFolders: false,
                sanitizeInvalidChars: true,
                pathConflictHandling: PathConflictHandling.ConsolidateToFolder);

            var outputPath = outputResult.Path;

            // Staging area for the package, disposed when Export returns. Files are written under
            // its SettingsPath and recorded relative to its Path, the same root Import resolves
            // entries against.
            using var pkg = new PackageExtract(OblaRoContext.FileManager);
            var manifest = new Manifest();

            var serializer = new JsonSerializer();

            if (hasCase && vm.IncludeCaseHighlighters)
            {
                var highlightersPath = Path.Combine(pkg.SettingsPath, "case-highlighters.json");

                // Every highlighter in the case repository is serialized as JSON.
                var highlighters = await caseContext!.Repository.Read(r => r.Select<Highlighter>());
                var json = serializer.Serialize(highlighters);

                File.WriteAllText(highlightersPath, json);
                    
                // Each manifest entry gets a fresh id, the written file's length in bytes and its
                // path relative to the package root.
                var HighlightersId = Guid.NewGuid();
                var fileLength = new FileInfo(highlightersPath).Length;
                var relativePath = Path.GetRelativePath(pkg.Path, highlightersPath);
                var highlightersEntry = new CaseHighlighterEntry(HighlightersId, fileLength, relativePath);

                manifest.Entries.Add(highlightersEntry);
            }

            if (vm.CanIncludeCaseHighlighters)
            {
                OblaRoContext.AppSettings.Import.IncludeCaseHighlightersInSettings = vm.IncludeCaseHighlighters;
            }

            if (hasCase && vm.IncludeCasePaths)
            {
                var casePathsPath = Path.Combine(pkg.SettingsPath, "case-paths.json");

                // The case's settings object is serialized directly; Import reads it back as
                // CaseSettings.
                var json = serializer.Serialize(caseContext!.CaseProperties.Settings);

                File.WriteAllText(casePathsPath, json);

                var casePathsId = Guid.NewGuid();
                var fileLength = new FileInfo(casePathsPath).Length;
                var relativePath = Path.GetRelativePath(pkg.Path, casePathsPath);
                var casePathsEntry = new CaseSettingsEntry(casePathsId, fileLength, relativePath);

                manifest.Entries.Add(casePathsEntry);
            }

            if (vm.CanIncludeCasePaths)
            {
                OblaRoContext.AppSettings.Import.IncludeCasePathsInSettings = vm.IncludeCasePaths;
            }

            if (vm.IncludePreferences)
            {
                // App settings are saved first so the file copied next reflects the current
                // values.
                await OblaRoContext.AppSettings.Save();

                var preferencesPath = Path.Combine(pkg.SettingsPath, "preferences.xml");
                // Copies the local settings file into the package as preferences.xml.
                File.Copy(OblaRoContext.FileManager.Paths.LocalSettings, preferencesPath);

                var preferencesId = Guid.NewGuid();
                var fileLength = new FileInfo(preferencesPath).Length;
                var relativePath = Path.GetRelativePath(pkg.Path, preferencesPath);
                var preferencesEntry = new AppSettingsEntry(preferencesId, fileLength, relativePath);

                manifest.Entries.Add(preferencesEntry);
            }

            if (vm.CanIncludePreferences)
            {
                OblaRoContext.AppSettings.Import.IncludePreferencesInSettings = vm.IncludePreferences;
            }

            // The package is written only after every selected part and the manifest are staged.
            // An exception before this line produces no package.
            pkg.Save(outputPath, manifest);
        }
        finally
        {
            caseContext?.Dispose();
        }
    }

    #endregion


    #region Methods

    /// <summary>
    /// Runs the shared reset command, then reloads every group without reloading case settings.
    /// Failures are logged here rather than rethrown.
    /// </summary>
    protected async Task ResetAll()
    {
        try
        {
            await Commands.ResetSettings.Execute();
            await Reload(false);
        }
        catch (Exception ex)
        {
            Log.Handle(ex, LogAspect.Cancel);
        }
    }

    /// <summary>
    /// Commits pending edits in the view before the base validation, so validation and the later
    /// save both see them.
    /// </summary>
    protected override async Task<bool> ValidateYesResult()
    {
        await CommitPendingViewChanges();
        return await base.ValidateYesResult();
    }

    /// <summary>
    /// A failed save is logged, and the standalone exit is still attempted afterwards.
    /// </summary>
    protected override async Task OnYesResult()
    {
        try
        {
            // Ensure drawing selections are cleared on the current result.
            NavigationService.Presentation.ClearDrawingSelection();
            await SaveChanges();
        }
        catch (Exception ex)
        {
            Log.Handle(ex, LogAspect.Cancel);
        }

        await ExitIfStandaloneApp(saveChanges: true);
    }

    protected override async Task OnNoResult()
    {
        await base.OnNoResult();
        // Closing without saving in the standalone app ends the process straight away.
        await ExitIfStandaloneApp(saveChanges: false);
    }

    protected override void OnViewAppeared()
    {
        base.OnViewAppeared();
        ShowFirstPane();
    }

    /// <summary>
    /// Clears any unused navigation target so it cannot redirect a later opening of the view.
    /// </summary>
    protected override void OnViewDisappearing()
    {
        base.OnViewDisappearing();
        PendingNavigationTarget = null;
        HidePanes();
    }

    private async Task SaveChanges()
    {
        // Recorded before the groups save, so a change to the settings file path made during their
        // save can be detected.
        var oldSettingsPath = OblaRoContext.AppSettings.General.SettingsFilePath;

        // Save changes to settings groups.
        foreach (var model in _models)
        {
            await model.SaveChanges();
        }

        // Adjust settings file path.
        var newSettingsPath = OblaRoContext.AppSettings.General.SettingsFilePath;
        var localSettingsPath = OblaRoContext.Paths.LocalSettings;
        // A path equal to the local settings file is stored as null, which makes the default and
        // an explicit local path the same state.
        if (ViewModelContext.FileManager.Paths.Comparer.IsSameFile(newSettingsPath, localSettingsPath))
        {
            // Default is local settings folder.  So use null for the folder path setting.
            newSettingsPath = null;
            OblaRoContext.AppSettings.General.SettingsFilePath = null;
        }

        // Only a new, non-default location is acted on. For a folder, Path_SettingsFilename is
        // appended and the setting is updated to the full file path.
        if (oldSettingsPath != newSettingsPath && newSettingsPath != null)
        {
            if (ViewModelContext.FileManager.IsFolder(newSettingsPath))
            {
                var filename = Properties.Resources.Path_SettingsFilename;

                newSettingsPath = Path.Combine(newSettingsPath, filename);
                OblaRoContext.AppSettings.General.SettingsFilePath = newSettingsPath;
            }

            // If a file already exists at the new location, the user chooses: Yes loads that file
            // over the in-memory settings, while No keeps the current in-memory settings.
            if (ViewModelContext.FileManager.IsFile(newSettingsPath))
            {
                var mb = NavigationService.CreateMessageDialog();
                mb.Message = "A settings file already exists at this location. Do you want to use those settings, or replace it with your local settings?";
                mb.Icon = MessageBoxIcon.Warning;
                mb.IsYesOptionVisible = true;
                mb.IsNoOptionVisible = true;
                mb.IsCancelOptionVisible = false;
                mb.YesOkCaption = "Use Settings from File";
                mb.NoCaption = "Keep My Settings";

                if (await mb.ShowDialog() == DialogResult.Yes)
                {
                    await OblaRoContext.AppSettings.Load(newSettingsPath);
                }
            }
        }

        // Saves after any load from the new file, so the saved content is whichever settings the
        // user chose.
        await OblaRoContext.AppSettings.Save();
        await base.OnYesResult(); // Unloads view model.

        ViewModelContext.AppMessenger.Notify("Settings saved.");
    }

    private async Task ExitIfStandaloneApp(bool saveChanges)
    {
        // Acts only in the standalone preferences host, which is recognised by the runtime type
        // name of the app context.
        if (OblaRoContext.GetType().Name != "PreferencesAppContext")
        {
            return;
        }

        if (!saveChanges)
        {
            // Exits at once with code 0 without saving anything.
            Environment.Exit(0);
            return;
        }

        try
        {
            await OblaRoContext.AppSettings.Save();
            // A 200 ms pause follows the save before the host shuts down.
            await Task.Delay(200);
            // The standalone app ends once the settings are saved.
            await OblaRoContext.Shutdown(false);
        }
        catch (Exception ex)
        {
            Log.Handle(ex, LogAspect.Cancel, true);
        }
    }

    /// <summary>
    /// Reloads hotkeys first, then reloads each group in _models order, awaiting each one before
    /// the next.
    /// </summary>
    public async Task Reload(bool reloadCaseSettings)
    {
        ViewModelContext.ReloadHotkeys();
        foreach (var model in _models)
        {
            await model.Reload(reloadCaseSettings);
        }
    }

    /// <summary>
    /// Path.GetFullPath collapses ".." segments first, so the check sees the real target. For
    /// example, folder /tmp/pkg with relative path ../x.json resolves to /tmp/x.json, and when
    /// IsRelativePath does not place that under the folder, null is returned.
    /// </summary>
    internal static string CombineWithinFolder(IFileManager fileManager, string folderPath, string relativePath)
    {
        // Paths that resolve outside the folder are treated as missing.
        var fullPath = Path.GetFullPath(Path.Combine(folderPath, relativePath));
        return fileManager.IsRelativePath(folderPath, fullPath) ? fullPath : null;
    }

    /// <summary>
    /// Clears the section before the pane so no stale highlight remains; a null pane collapses
    /// every pane. Groups stay hidden and disabled until ShowFirstPane enables them again.
    /// </summary>
    private void HidePanes()
    {
        SelectedSection = null;
        SelectedPane = null;
        IsReady = false;

        foreach (var model in Models)
        {
            model.IsVisible = false;
            model.IsEnabled = false;
        }
    }

    private void ShowPanes()
    {
        foreach (var model in Models)
        {
            model.IsVisible = true;
        }
    }

    /// <summary>
    /// HidePanes first resets any state left from an earlier showing. The reload starts without
    /// being awaited, so pane selection does not wait for the groups, and its failures go to
    /// HandleFaulted.
    /// </summary>
    private void ShowFirstPane()
    {
        try
        {
            HidePanes();

            ShowPanes();

            Reload(true).HandleFaulted(LogAspect.AppState);

            // A pending search result names the pane that holds it.
            var pendingTarget = PendingNavigationTarget;
            // Panes match the target by display name, compared ordinally, and must be available.
            // Otherwise the first available pane is chosen, or none when no pane is available.
            var navigationPane = pendingTarget is null
                ? null
                : _panes.FirstOrDefault(p => p.IsAvailable
                    && string.Equals(p.DisplayName, pendingTarget.PaneName, StringComparison.Ordinal));
            SelectedPane = navigationPane ?? _panes.FirstOrDefault(p => p.IsAvailable);
        }
        finally
        {
            // Enables the groups and marks the view ready even if selection throws, so the dialog
            // is not left disabled.
            foreach (var model in Models)
            {
                model.IsEnabled = true;
            }

            IsReady = true;
        }
    }

    /// <summary>
    /// Recomputes every search-derived value from the current query. IsSearching is set last, after
    /// the results, counts and status are in place.
    /// </summary>
    private void UpdateSearchMatches()
    {
        // The searchable settings flatten the entire settings surface.
        // Built only once, on the first search.
        _searchIndex ??= _models.SelectMany(m => m.GetSearchEntries()).ToList();

        // A single-letter query is too broad to carry meaning, so it marks
        // nothing anywhere; two or more characters search normally.
        var isSearching = _searchText.Trim().Length >= 2;

        // The matcher gets the untrimmed query; only the length test trims. For example, " a "
        // trims to one character and clears everything, while "ab" searches.
        var matches = isSearching
            ? PreferencesSearchMatcher.MatchDetailed(_searchIndex, _searchText)
            : [];

        var entries = matches.Select(m => m.Entry).ToList();

        // Every match counts toward its pane and section, broad or narrow.
        var paneCounts = PreferencesSearchMatcher.CountByPane(entries);
        var sectionCounts = PreferencesSearchMatcher.CountBySection(entries);
        // Panes are counted by display name and sections by key. A pane or section with no match
        // gets 0 from GetValueOrDefault, which also clears counts left by the previous query.
        foreach (var pane in _panes)
        {
            pane.SearchMatchCount = paneCounts.GetValueOrDefault(pane.DisplayName);
            foreach (var section in pane.Sections)
            {
                section.SearchMatchCount = sectionCounts.GetValueOrDefault(section.Key);
            }
        }

        // Names and checkbox captions carry meaning at item depth, so only
        // those keep the item mark; interior matches show on the section alone.
        SearchMarkedEntries = matches
            .Where(m => m.MatchedOn >= PreferencesSearchMatchLocation.Title)
            .Select(m => m.Entry)
            .ToList();

        // The column marks follow the same rule, at column depth.
        SearchMarkedSectionKeys = matches
            .Where(m => m.MatchedOn >= PreferencesSearchMatchLocation.Section && m.Entry.SectionKey.Length > 0)
            .Select(m => m.Entry.SectionKey)
            .ToHashSet(StringComparer.Ordinal);

        SearchMatches = entries;

        // Results are built only while searching; a short query leaves an empty tree.
        SearchResults = isSearching ? BuildSearchResults(matches) : [];

        // For example, 0 matches give "No matching settings", 1 gives "1 matching setting" and 7
        // give "7 matching settings".
        SearchStatus = !isSearching
            ? ""
            : entries.Count == 0
                ? "No matching settings"
                : entries.Count == 1
                    ? "1 matching setting"
                    : $"{entries.Count} matching settings";

        IsSearching = isSearching;
    }

    /// <summary>
    /// Groups matching settings under their panes and categories. Panes
    /// and categories keep their nav order; matches keep their own.
    /// </summary>
    private List<PreferencesSearchResultNode> BuildSearchResults(IReadOnlyList<PreferencesSearchMatch> matches)
    {
        // Groups matches by pane display name, compared ordinally, so a match whose pane name fits
        // no pane never appears in the tree.
        var byPane = matches.ToLookup(m => m.Entry.PaneName, StringComparer.Ordinal);

        var tree = new List<PreferencesSearchResultNode>();
        foreach (var pane in _panes)
        {
            // Unavailable panes and sections are left out of the results, although
            // UpdateSearchMatches still set their counts.
            if (!pane.IsAvailable)
            {
                continue;
            }

            // Within a pane, matches are sorted by Position; OrderBy is stable, so equal positions
            // keep the matcher's order.
            var paneMatches = byPane[pane.DisplayName].OrderBy(m => m.Position).ToList();
            if (paneMatches.Count == 0)
            {
                continue;
            }

            var sections = new List<PreferencesSearchResultNode>();
            foreach (var section in pane.Sections)
            {
                if (!section.IsAvailable)
                {
                    continue;
                }

                // A section whose matches never reach Title still gets a node, with no setting
                // rows beneath it.
                var sectionMatches = paneMatches
                    .Where(m => string.Equals(m.Entry.SectionKey, section.Key, StringComparison.Ordinal)
                        && m.MatchedOn >= PreferencesSearchMatchLocation.Section)
                    .ToList();
                if (sectionMatches.Count == 0)
                {
                    continue;
                }

                // Interior matches count as section hits; only name and
                // caption matches become setting rows.
                var settings = sectionMatches
                    .Where(m => m.MatchedOn >= PreferencesSearchMatchLocation.Title)
                    .Select(m => PreferencesSearchResultNode.ForEntry(m.Entry))
                    .ToList();
                sections.Add(PreferencesSearchResultNode.ForSection(section, settings));
            }

            // Matches straight on a pane row.
            sections.AddRange(paneMatches
                .Where(m => string.Equals(m.Entry.SectionKey, "", StringComparison.Ordinal)
                    && m.MatchedOn >= PreferencesSearchMatchLocation.Title)
                .Select(m => PreferencesSearchResultNode.ForEntry(m.Entry)));

            // Pane-row entries follow the section nodes. A pane whose matches reach neither level
            // still gets a node, with no children.
            tree.Add(PreferencesSearchResultNode.ForPane(pane, sections));
        }

        return tree;
    }

    #endregion
}
