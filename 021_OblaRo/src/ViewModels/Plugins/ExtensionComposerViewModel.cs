using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using OblaRo.Collections;
using OblaRo.Commands;
using OblaRo.Extensions;
using OblaRo.IO;
using OblaRo.Logging;
using OblaRo.Media;
using OblaRo.Messaging;
using OblaRo.Models;
using OblaRo.Plugins;
using OblaRo.Services;
using OblaRo.Threading;
using TaskExtensions = OblaRo.Extensions.TaskExtensions;

namespace OblaRo.ViewModels.Plugins;

/// <summary>
/// The extension composer. The left side authors the draft — its identity, the kind of extension,
/// the media types its runs receive, its permissions and its script — and saves it into its pack
/// folder; the right side runs the draft, against the Media Bar's selection when the extension
/// takes it, and shows what the run writes in its console.
/// <para/>
/// Installed extensions can be opened, imported from a package, exported to one and deleted, and
/// the draft's libraries added and removed. When the open extension's files change on disk it is
/// reloaded, unless the script has unsaved edits.
/// </summary>
[ServiceRegistration(CreationPolicy.Singleton, new[] { typeof(IExtensionComposerViewModel) })]
public class ExtensionComposerViewModel : ViewModelBase, IExtensionComposerViewModel
{
    /// <summary>The source of a new extension's main.js: the shortest thing that illustrates the contract.</summary>
    private const string BlankScript = """
        // OblaRo extension — the `oblaro` api and `console` are available.
        // The entry function receives the settings object from your settings form, and the
        // context of the run: context.kind, and context.selection, the records it was started for.
        function generateReport(settings, context) {

        }
        """;

    private readonly IPluginHost _host;
    private readonly IPluginRegistry _registry;
    private readonly IPaths _paths;
    private readonly IFileManager _fileManager;
    // Optional. When it is null, imports skip the consent step.
    private readonly Func<IPluginInstallDialogViewModel>? _consentDialogFactory;

    /// <summary>
    /// The session used only for completions while typing — it is never evaluated in, and is
    /// created on first use so that nothing touches it until the composer is actually used.
    /// </summary>
    private PluginSession? _completionSession;

    /// <summary>The id of the installed extension open in the editor, or null for a new draft.</summary>
    private string? _openPluginId;

    public ExtensionComposerViewModel(IPluginHost host, IPluginRegistry registry, IPaths paths, IFileManager fileManager, IViewModelContext viewModelContext, Func<IPluginInstallDialogViewModel>? consentDialogFactory = null) : base(viewModelContext)
    {
        _host = host;
        _registry = registry;
        _paths = paths;
        _fileManager = fileManager;
        _consentDialogFactory = consentDialogFactory;

        DisplayName = "Composer";
        Output = new ObservableList<ConsoleEntry>();
        this.SetViewSynchronizationEnabled(Output, true);
        InstalledPlugins = new ObservableList<InstalledPlugin>();
        this.SetViewSynchronizationEnabled(InstalledPlugins, true);
        Libraries = new ObservableList<ExtensionLibraryItem>();
        this.SetViewSynchronizationEnabled(Libraries, true);
        ApiDocs = PluginApiDocs.All;

        InputMediaTypes = PluginManifest.KnownMediaTypes
            .Select(t => new ExtensionMediaTypeOption(t)).ToArray();
        // The summary is derived from every option's IsSelected, so a change to any option
        // refreshes the caption.
        foreach (var option in InputMediaTypes)
            option.PropertyChanged += (_, _) => OnPropertyChanged(nameof(InputMediaTypesSummary));

        // Installed plugins change when the folder does (IPluginRegistry.Refresh) — also when
        // something other than this composer refreshed it — so the list here must follow.
        _registry.Changed += HandleRegistryChanged;

        // Starts the composer on a blank draft, which also sets the permissions, the media types
        // and the script.
        NewPlugin();
    }

    /// <summary>Raised when a run of the draft begins.</summary>
    public event EventHandler? RunStarted;

    /// <summary>The console: what the draft's runs write, their results and their errors.</summary>
    public ObservableList<ConsoleEntry> Output { get; }

    /// <summary>The installed extensions, as the registry lists them.</summary>
    public ObservableList<InstalledPlugin> InstalledPlugins { get; }

    /// <summary>The libraries placed in the open extension's lib folder, which load before its main.js.</summary>
    public ObservableList<ExtensionLibraryItem> Libraries { get; }

    /// <summary>Whether the open extension has any libraries — drives its visibility in the authoring panel.</summary>
    public bool HasLibraries => Libraries.Count > 0;

    /// <summary>The reference panel's contents.</summary>
    public IReadOnlyList<PluginApiDoc> ApiDocs { get; }

    /// <summary>Which extension kind the draft being built is.</summary>
    public ExtensionKind Kind
    {
        get;
        set
        {
            // SelectedKind is derived from Kind, so the ComboBox must be told when Kind changes by
            // any route.
            if (SetProperty(ref field, value))
                OnPropertyChanged(nameof(SelectedKind));
        }
    }

    /// <summary>The choices for <see cref="Kind"/>.</summary>
    public IReadOnlyList<ExtensionKindOption> Kinds { get; } =
    [
        new(ExtensionKind.Report, "Report", "Offered in the Reports menu"),
        new(ExtensionKind.Export, "Export", "Offered in the Export menu"),
    ];

    /// <summary>The selected <see cref="Kind"/>, for a ComboBox bound to the option objects themselves.</summary>
    public ExtensionKindOption? SelectedKind
    {
        get => Kinds.First(k => k.Kind == Kind);
        set => Kind = value?.Kind ?? Kind; // a cleared selection keeps Kind as it is
    }

    /// <summary>Which media types the draft's run receives (none selected = all of them).</summary>
    public IReadOnlyList<ExtensionMediaTypeOption> InputMediaTypes { get; }

    /// <summary>The selection above, as a caption for a button that opens it in a panel.</summary>
    public string InputMediaTypesSummary
    {
        get
        {
            string[] selected = InputMediaTypes.Where(t => t.IsSelected).Select(t => t.Caption).ToArray();
            // For example, none selected gives "All media types", two give both captions joined by
            // ", ", and three give "3 media types".
            return selected.Length switch
            {
                0 => "All media types",
                <= 2 => string.Join(", ", selected),
                _ => $"{selected.Length} media types",
            };
        }
    }

    public string Script { get; set => SetProperty(ref field, value); } = "";

    /// <summary>The extension's id, which is also its folder name.</summary>
    public string PluginId
    {
        get;
        set
        {
            // Computed before the new value is stored, against the current name: the id keeps
            // following the name only while it equals what PluginIds.FromName makes of that name.
            // Typing any other id stops the following.
            _idFollowsName = value == PluginIds.FromName(PluginName);
            if (SetProperty(ref field, value))
                RefreshLibraries();
        }
    } = "";

    /// <summary>Where the draft's pack folder is, or null before the id is a folder name.</summary>
    private string? DraftPluginFolder()
    {
        string id = PluginId.Trim();
        // An id with a path separator, or made of nothing but dots, is not a folder in the plugins folder.
        if (id.Length == 0 || id != Path.GetFileName(id) || id.Trim('.').Length == 0) return null;
        return Path.Combine(_paths.PluginsFolder, id);
    }

    /// <summary>Where the draft's libraries are (none, before the id is a folder name).</summary>
    private string? DraftLibraryFolder()
        => DraftPluginFolder() is { } pluginFolder ? Path.Combine(pluginFolder, "lib") : null;

    private bool _idFollowsName = true;

    public string PluginName
    {
        get;
        set
        {
            if (SetProperty(ref field, value) && _idFollowsName)
            {
                // The PluginId setter below recomputes _idFollowsName from the new id. Restoring
                // the saved flag keeps the id following the name through later name edits.
                bool idFollowsName = _idFollowsName;
                PluginId = PluginIds.FromName(value);
                _idFollowsName = idFollowsName;
            }
        }
    } = "";

    public string PluginDescription { get; set => SetProperty(ref field, value); } = "";

    /// <summary>What the generated report tab is called.</summary>
    public string ReportName { get; set => SetProperty(ref field, value); } = "";

    public string EntryName { get; set => SetProperty(ref field, value); } = "generateReport";

    public bool PermissionCaseRead { get; set => SetProperty(ref field, value); } = true;

    public bool PermissionMediaRead { get; set => SetProperty(ref field, value); }

    public bool PermissionOutputWrite { get; set => SetProperty(ref field, value); } = true;

    public bool PermissionFFmpegRun { get; set => SetProperty(ref field, value); }

    public string StatusText { get; set => SetProperty(ref field, value); } = "";

    /// <summary>
    /// The authored script as of the last save or load — the baseline for the no-stomping reload
    /// check <see cref="FollowOpenExtensionOnDisk"/> makes when the file changes on disk.
    /// </summary>
    private string _loadedScript = "";

    /// <summary>The same baseline as <see cref="_loadedScript"/>, for the authored manifest.json.</summary>
    private string _loadedManifest = "";

    public bool IsBusy
    {
        get;
        private set
        {
            // CanRun is derived from IsBusy and has no setter of its own to raise the change.
            if (SetProperty(ref field, value))
                OnPropertyChanged(nameof(CanRun));
        }
    }

    /// <summary>Whether a run can start now.</summary>
    public bool CanRun => !IsBusy;

    /// <summary>The installed extension selected in the list, which the extension commands act on.</summary>
    public InstalledPlugin? SelectedPlugin { get; set => SetProperty(ref field, value); }

    /// <summary>Reload the list from disk. (The registry's Changed event also does this.)</summary>
    public void RefreshInstalledPlugins()
    {
        // EnsureRefreshed may hit the disk, so it runs off the UI thread. The handler is called
        // directly as well because the registry may already have been current and raise no
        // Changed.
        TaskExtensions.HandleFaulted(Task.Run(() =>
        {
            _registry.EnsureRefreshed();
            HandleRegistryChanged(this, EventArgs.Empty);
        }), LogAspect.ExceptMessage);
    }

    /// <summary>Blank the form for a new extension.</summary>
    public void NewPlugin()
    {
        PluginName = "New Extension";
        // Set explicitly because the PluginName setter only updates the id while it follows the
        // name. Setting it to the derived value also turns following back on.
        PluginId = PluginIds.FromName(PluginName);
        PluginDescription = "";
        ReportName = "New Extension";
        EntryName = "generateReport";
        Kind = ExtensionKind.Report;
        SetPermissions(new[] { "case:read", "output:write" });
        SetInputMediaTypes(Array.Empty<MediaType>());
        Script = BlankScript;
        _openPluginId = null;
        StatusText = "Save changes to install the extension for use.";
    }

    /// <summary>The examples the editor offers as starting points.</summary>
    public IReadOnlyList<PluginSample> Samples => PluginSamples.All;

    /// <summary>Opens a sample in the editor as an unsaved draft. It becomes a real extension only when it is saved.</summary>
    public void LoadSample(PluginSample sample)
    {
        try
        {
            // Read first, so that a sample whose script fails to load leaves the form untouched.
            string script = sample.LoadScript();
            PluginName = sample.Name;
            // Same as in NewPlugin: the id is re-derived and following resumes, whatever the
            // previous draft's id was.
            PluginId = PluginIds.FromName(PluginName);
            PluginDescription = sample.Description;
            ReportName = sample.ReportName;
            EntryName = sample.EntryName;
            Kind = sample.Kind;
            SetPermissions(sample.Permissions);
            SetInputMediaTypes(sample.InputMediaTypes);
            Script = script;
            _openPluginId = null;
            StatusText =
                $"New extension from the template '{sample.Caption}'. Save changes to install the extension for use.";
        }
        catch (Exception ex)
        {
            Log.Handle(ex, LogAspect.LogOnly);
            StatusText = $"Load failed: {ex.Message}";
        }
    }

    /// <summary>Load the selected installed extension — manifest and script — into the form.</summary>
    public void LoadSelected()
    {
        if (SelectedPlugin is not { } plugin) return;
        try
        {
            var manifest = plugin.Manifest;
            PluginName = manifest.Name ?? "";
            PluginId = manifest.Id ?? "";
            // An extension loaded from disk keeps its id, which is its folder name. Renaming it in
            // the form must not point the draft at a different folder.
            _idFollowsName = false;
            PluginDescription = manifest.Description ?? "";
            var report = manifest.Reports.FirstOrDefault();
            ReportName  = report?.Name  ?? "";
            EntryName   = report?.Entry ?? "generateReport";
            Kind   = manifest.ExtensionKind;
            SetPermissions(manifest.PermissionSet);
            SetInputMediaTypes(manifest.InputMediaTypeSet);
            // A missing main.js opens as an empty script rather than failing the load.
            Script = File.Exists(plugin.MainScriptPath) ? File.ReadAllText(plugin.MainScriptPath) : "";
            _openPluginId = plugin.Id;
            _loadedScript   = Script;
            _loadedManifest = ReadManifestText(plugin);
            StatusText = plugin.State == PluginState.Invalid
                ? $"Loaded '{plugin.Name}', which OblaRo cannot run: {plugin.Error}"
                : $"Loaded '{plugin.Name}' from {plugin.Folder}";
        }
        catch (Exception ex)
        {
            Log.Handle(ex, LogAspect.LogOnly);
            StatusText = $"Load failed: {ex.Message}";
        }
    }

    /// <summary>Save the extension: manifest.json and main.js into its pack folder, and reload the registry.</summary>
    public void Save()
    {
        var manifest = BuildManifest();

        var problems = manifest.Validate();
        if (problems.Count > 0)
        {
            StatusText = "Not saved — " + string.Join(" ", problems);
            return;
        }

        try
        {
            string folder = Path.Combine(_paths.PluginsFolder, manifest.Id);
            _fileManager.EnsureFolder(folder);
            File.WriteAllText(Path.Combine(folder, "manifest.json"), System.Text.Json.JsonSerializer.Serialize(manifest, new JsonSerializerOptions { WriteIndented = true }));
            File.WriteAllText(Path.Combine(folder, "main.js"), Script);
            _openPluginId = manifest.Id;
            _loadedScript = Script;
            // The baseline is read back from disk rather than taken from the serialized string. It
            // then matches exactly what FollowOpenExtensionOnDisk reads later, and the save does
            // not show up as a change on disk.
            _loadedManifest = File.ReadAllText(Path.Combine(folder, "manifest.json"));
            _registry.Refresh();
            RefreshLibraries();
            string menu = manifest.ExtensionKind == ExtensionKind.Export ? "Export" : "Reports";
            StatusText = $"Saved '{manifest.Name}' — it is now available in the Media Bar's {menu} menu.";
        }
        catch (Exception ex)
        {
            Log.Handle(ex, LogAspect.LogOnly);
            StatusText = $"Save failed: {ex.Message}";
        }
    }

    /// <summary>
    /// Run the draft as it is in the editor: its libraries, then its script, then its entry
    /// function, for the Media Bar's selection when it is one the extension runs for. The result
    /// and what the run writes go to the console and to the draft's run log.
    /// <para/>
    /// Best-effort throughout: an error is reported to the console, never thrown.
    /// </summary>
    public void Run() => TaskExtensions.HandleFaulted(RunAsync(), LogAspect.ExceptMessage);

    private async Task RunAsync()
    {
        // Re-entry guard. IsBusy is set before the first await, on the calling thread, so a second
        // Run issued at once sees it and returns.
        if (IsBusy) return;
        IsBusy = true;
        RunStarted?.Invoke(this, EventArgs.Empty);

        // What the run uses is the draft as it is now, in the editor: edit, do not save first.
        string script = Script;
        string entry  = EntryName.Trim();

        // The id names the draft's own folder, where its run log goes.
        string draftId = PluginId.Trim();

        var selected = GetMediaBarSelection();
        // The selection is filtered through the manifest the form describes now, so unsaved
        // media-type choices apply. For example, a Video-only draft gets none of a selection that
        // holds only other types.
        var draftSelection = PluginRunContext.GetDraftSelection(BuildManifest(), selected);
        string context = PluginRunContext.ToJson(Kind, draftSelection);
        string runsFor = draftSelection.Count > 0
            ? "for the Media Bar's selection: " + PluginRunContext.Describe(draftSelection)
            : "nothing selected";

        // Set only when the Media Bar had records and the filter removed them all. An empty Media
        // Bar runs silently with nothing selected.
        string? unsuitable = draftSelection.Count == 0 && selected.Count > 0
            ? $"The Media Bar's selection — {PluginRunContext.Describe(selected)} — is not one this extension runs for "
              + $"({string.Join(", ", InputMediaTypes.Where(t => t.IsSelected).Select(t => t.MediaType))}): the draft runs with nothing selected."
            : null;

        var logged = new List<string>();

        try
        {
            AddOutput(ConsoleEntryKind.Input, $"— running draft, {runsFor} ({DateTimeOffset.Now:HH:mm:ss}) —");
            if (unsuitable is not null)
            {
                AddOutput(ConsoleEntryKind.Console, unsuitable);
                logged.Add(unsuitable);
            }

            var spec = new PluginSessionSpec
            {
                Permissions = BuildPermissionSet(),
                Kind = Kind,
                EvaluationTimeout = PluginRegistry.RunTimeout,
                ProgressSink = (fraction, message) => AddOutputMarshalled(ConsoleEntryKind.Console,
                    $"progress {fraction:P0}{(message is null ? "" : $" — {message}")}"),
            };

            var libraryPaths = LocalLibraryPathsForDraft();
            // The whole session lives and is disposed inside this worker task. A fresh session per
            // run means nothing from an earlier run's globals carries over.
            var result = await Task.Run(() => {
                using var session = _host.CreateSession((level, text) =>
                {
                    // The list is also read after the await. The lock orders these appends from
                    // the run thread. Errors and warnings get a level prefix in the log, such as
                    // "[error] text".
                    lock (logged) // the run's console lines come from its own thread
                        logged.Add(level is PluginConsoleLevel.Error or PluginConsoleLevel.Warning
                            ? $"[{level.ToString().ToLowerInvariant()}] {text}" : text);

                    HandleRunConsole(level, text);
                }, spec);

                // The libraries load first, in the order they are listed.
                foreach (var path in libraryPaths)
                {
                    // The first library that fails ends the run. Its error is returned with the
                    // library's file name in front, and main.js is never evaluated.
                    var loaded = session.Evaluate(File.ReadAllText(path));
                    if (loaded.IsError)
                        return loaded with { Output = $"lib/{Path.GetFileName(path)}: {loaded.Output}" };
                }

                var evaluated = session.Evaluate(script);
                // With an empty entry name only the script's top level runs. The entry otherwise
                // receives an empty settings object "{}" and the context JSON.
                return evaluated.IsError || entry.Length == 0
                    ? evaluated
                    : session.InvokeEntry(entry, "{}", context);
            });

            AddOutput(result.IsError ? ConsoleEntryKind.Error : ConsoleEntryKind.Result, result.Output);
            StatusText = result.IsError
                ? "Run failed."
                : $"Run completed in {result.Elapsed.TotalSeconds:0.0}s.";

            // The run log is written only when a result came back. An exception skips it and goes
            // to the console from the catch.
            PluginAuthoringKit.WriteRunLog(_paths.PluginsFolder, draftId,
                $"the Extension Studio (the draft in the editor, {runsFor})",
                !result.IsError, result.Output, logged, result.Elapsed);
        }
        catch (Exception ex)
        {
            Log.Handle(ex, LogAspect.LogOnly);
            AddOutput(ConsoleEntryKind.Error, ex.Message);
        }
        finally
        {
            // Cleared in finally so that a failed run still lets the next one start, and CanRun
            // follows.
            IsBusy = false;
        }
    }

    /// <summary>
    /// The records selected in the Media Bar. Empty when there is no Media Bar or nothing is selected.
    /// </summary>
    private IReadOnlyList<IRecord> GetMediaBarSelection()
    {
        try { return this.ViewModelContext.NavigationService?.MediaBar?.GetSelectedRecords() ?? Array.Empty<ICaseRecord>(); }
        catch (Exception ex) { Log.Handle(ex, LogAspect.LogOnly); return Array.Empty<IRecord>(); }
    }

    /// <summary>Load an installed extension into the editor.</summary>
    public void Open(InstalledPlugin plugin)
    {
        SelectedPlugin = plugin;
        LoadSelected();
    }

    /// <summary>Open the extensions folder in the OS file browser.</summary>
    public void OpenExtensionsFolder()
    {
        try
        {
            _fileManager.EnsureFolder(_paths.PluginsFolder);
            _fileManager.OpenInDefaultApp(_paths.PluginsFolder);
        }
        catch (Exception ex)
        {
            Log.Handle(ex, LogAspect.LogOnly);
            StatusText = $"Could not open the folder: {ex.Message}";
        }
    }

    /// <summary>The text of an installed extension's manifest.json, or empty when it has none.</summary>
    private static string ReadManifestText(InstalledPlugin plugin)
    {
        string path = Path.Combine(plugin.Folder, "manifest.json");
        if (!File.Exists(path))
            return "";
        return File.ReadAllText(path);
    }

    /// <summary>
    /// Reload the open extension when its files changed on disk — unless the script has unsaved
    /// edits, which are kept.
    /// </summary>
    private void FollowOpenExtensionOnDisk()
    {
        string? id = _openPluginId;
        // No reload while a run is in progress, since the run reads Script and EntryName from the
        // form.
        if (id is null || IsBusy)
            return;

        var plugin = InstalledPlugins.FirstOrDefault(p => p.Id == id);
        if (plugin is null)
            return;

        string script, manifest;
        try
        {
            script = File.Exists(plugin.MainScriptPath) ? File.ReadAllText(plugin.MainScriptPath) : "";
            manifest = ReadManifestText(plugin);
        }
        catch (IOException)
        {
            return;
        }

        // Nothing on disk differs from the last save or load, which includes a change this
        // composer made itself in Save.
        if (script == _loadedScript && manifest == _loadedManifest)
            return;

        // Unsaved script edits win over the disk version. Only the manifest baseline moves to what
        // is on disk. The script baseline stays, so the editor still counts as edited.
        if (Script != _loadedScript)
        {
            _loadedManifest = manifest;
            StatusText = $"'{plugin.Name}' changed on disk. Your unsaved edits are kept — Open it again to take the files' version (Save Changes would overwrite them).";
            return;
        }

        SelectedPlugin = plugin;
        LoadSelected();
        if (plugin.State != PluginState.Invalid)
            StatusText = $"Reloaded '{plugin.Name}': its files changed on disk.";
    }

    // ---- packages --------------------------------------------------------

    /// <summary>Install an extension package chosen by the user, asking for consent first, and open it.</summary>
    public void ImportPackage() => TaskExtensions.HandleFaulted(ImportPackageAsync(), LogAspect.ExceptMessage);

    private async Task ImportPackageAsync()
    {
        try
        {
            var filters = new FileFilterList
            {
                new FileFilter("OblaRo Extension", new[] { ".ocpx" }),
                new FileFilter(),
            };
            var dialog = await NavigationService.ShowOpenFileDialog(filters, null, "Import Extension");
            if (!dialog.Result || dialog.Paths.Count == 0)
                return;

            string path = dialog.Paths[0];
            var package = PluginPackage.Read(path);
            if (!package.IsInstallable)
            {
                StatusText = "Import failed — " + string.Join(" ", package.Problems);
                await NavigationService.ShowWarningDialog(
                    "This package can't be imported:" + Environment.NewLine + Environment.NewLine + string.Join(Environment.NewLine, package.Problems),
                    "Import Extension");
                return;
            }

            // Brought up to date before the block check and the look-up of an existing install
            // with the same id.
            _registry.EnsureRefreshed();
            string? blockReason = _registry.GetBlockReason(package.Manifest);
            if (blockReason is not null)
            {
                StatusText = $"Import failed — '{package.Manifest.Name}' has been blocked.";
                await NavigationService.ShowWarningDialog(
                    $"'{package.Manifest.Name}' has been blocked and can't be imported." + Environment.NewLine + Environment.NewLine + blockReason,
                    "Import Extension");
                return;
            }

            // Ids are compared case-insensitively, so a package differing only in case counts as
            // replacing the installed one. The consent dialog is shown that extension.
            var existing = _registry.Plugins.FirstOrDefault(p => string.Equals(p.Id, package.Manifest.Id, StringComparison.OrdinalIgnoreCase));
            // Without a consent dialog factory the package installs without asking.
            if (_consentDialogFactory is { } consentDialogFactory)
            {
                var consent = consentDialogFactory();
                consent.Configure(package, existing);
                if (await consent.ShowDialog() != DialogResult.Yes)
                {
                    StatusText = $"Import of '{package.Manifest.Name}' cancelled.";
                    return;
                }
            }

            var installed = _registry.InstallPackage(path);
            if (installed is null)
            {
                StatusText = "Import failed — the package did not install.";
                return;
            }

            Open(installed);
            StatusText = $"Imported '{installed.Name}' from {Path.GetFileName(path)} — it is installed, and open here.";
        }
        catch (Exception ex)
        {
            Log.Handle(ex, LogAspect.LogOnly);
            StatusText = $"Import failed: {ex.Message}";
        }
    }

    /// <summary>Write the selected installed extension to a package file.</summary>
    public void ExportSelected() => TaskExtensions.HandleFaulted(ExportSelectedAsync(), LogAspect.ExceptMessage);

    private async Task ExportSelectedAsync()
    {
        if (SelectedPlugin is not { } plugin)
        {
            StatusText = "You must save changes before exporting.";
            return;
        }

        try
        {
            var filter = new FileFilter("OblaRo Extension", new[] { ".ocpx" });
            var dialog = await NavigationService.ShowSaveFileDialog(filter, plugin.Id + ".ocpx", "Export Extension");
            if (!dialog.Result || dialog.Paths.Count == 0)
                return;

            string destination = dialog.Paths[0];
            // A name typed without the extension still produces an .ocpx file.
            if (!destination.EndsWith(".ocpx", StringComparison.OrdinalIgnoreCase))
                destination += ".ocpx";

            PluginPackage.Export(plugin.Folder, destination);
            StatusText = $"Exported '{plugin.Name}' to {destination}";
            this.ViewModelContext.AppMessenger.Notify("Exported extension: " + destination);
        }
        catch (Exception ex)
        {
            Log.Handle(ex, LogAspect.LogOnly);
            StatusText = $"Export failed: {ex.Message}";
        }
    }

    /// <summary>Uninstall the selected installed extension (asking first).</summary>
    public void DeleteSelected() => TaskExtensions.HandleFaulted(DeleteSelectedAsync(), LogAspect.ExceptMessage);

    private async Task DeleteSelectedAsync()
    {
        if (SelectedPlugin is not { } plugin)
        {
            StatusText = "Select an installed extension to delete.";
            return;
        }

        try
        {
            var config = MessageBox.WarningWithCancel(
                $"Delete the extension '{plugin.Name}'?" + Str.Nl2
                + "Its files are deleted from this computer and its reports are removed from the menus. This can't be undone. Export it first to keep a copy.",
                "Delete Extension", "Delete");

            if (await NavigationService.ShowMessageDialog(config) != DialogResult.Yes)
                return;

            // Decided before uninstalling, while the plugin is still in the registry. The draft
            // stays in the form, so saving re-creates the folder.
            bool isOpen = string.Equals(plugin.Id, PluginId.Trim(), StringComparison.OrdinalIgnoreCase);
            if (!_registry.Uninstall(plugin))
            {
                StatusText = $"'{plugin.Name}' was not deleted — its folder was not found among the installed extensions.";
                return;
            }

            RefreshLibraries();
            StatusText = isOpen
                ? $"Deleted '{plugin.Name}'. It is still open in the editor. Save Changes to re-install it."
                : $"Deleted '{plugin.Name}'.";
        }
        catch (Exception ex)
        {
            Log.Handle(ex, LogAspect.LogOnly);
            StatusText = $"Delete failed: {ex.Message}";
        }
    }

    // ---- library files ---------------------------------------------------

    /// <summary>
    /// The draft's libraries: the .js files in its <c>lib</c> folder while the id is a pack folder
    /// name, ordered by file name.
    /// </summary>
    private IReadOnlyList<string> LocalLibraryPathsForDraft()
    {
        string? libFolder = DraftLibraryFolder();
        if (libFolder is null || !Directory.Exists(libFolder))
            return Array.Empty<string>();

        // Load order is by file name, case-insensitive. For example, "a.js" loads before "B.js"
        // and "c.js".
        return Directory.EnumerateFiles(libFolder, "*.js")
            .OrderBy(Path.GetFileName, StringComparer.OrdinalIgnoreCase).ToArray();
    }

    /// <summary>Add a .js file to the open draft's <c>lib</c> folder — its libraries load before its main.js.</summary>
    public void AddLibrary() => TaskExtensions.HandleFaulted(AddLibraryAsync(), LogAspect.ExceptMessage);

    private async Task AddLibraryAsync()
    {
        string? pluginFolder = DraftPluginFolder();
        // The pack folder exists only after a save, so a library can go only to a saved extension.
        if (pluginFolder is null || !Directory.Exists(pluginFolder) )
        {
            StatusText = "You must save changes before adding a library.";
            return;
        }

        try
        {
            var filter = new FileFilter("JavaScript Library", new[] { ".js" });
            var dialog = await NavigationService.ShowOpenFileDialog(filter, null, "Add Library");

            if (!dialog.Result || dialog.Paths.Count == 0)
                return;

            string source = dialog.Paths[0];
            if (!source.EndsWith(".js", StringComparison.OrdinalIgnoreCase))
            {
                StatusText = "Not added — libraries must be .js files.";
                return;
            }

            string libFolder = Path.Combine(pluginFolder, "lib");
            _fileManager.EnsureFolder(libFolder);

            string destination = Path.Combine(libFolder, Path.GetFileName(source));
            // A library with the same file name replaces the existing one.
            File.Copy(source, destination, overwrite: true);

            _registry.Refresh();
            RefreshLibraries();
            StatusText = $"Added lib/{Path.GetFileName(source)} — it loads before main.js on every run.";
        }
        catch (Exception ex)
        {
            Log.Handle(ex, LogAspect.LogOnly);
            StatusText = $"Add library failed: {ex.Message}";
        }
    }

    /// <summary>Remove a library file from the open draft's <c>lib</c> folder (asking first).</summary>
    public void RemoveLibrary(ExtensionLibraryItem library) => TaskExtensions.HandleFaulted(RemoveLibraryAsync(library), LogAspect.ExceptMessage);

    private async Task RemoveLibraryAsync(ExtensionLibraryItem library)
    {
        string? libFolder = DraftLibraryFolder();
        // Only the file name is used, so the path stays inside the draft's lib folder.
        string? fileName = Path.GetFileName(library.Name);
        if (libFolder is null || string.IsNullOrEmpty(fileName))
            return;

        try
        {
            var config = MessageBox.WarningWithCancel(
                $"Remove '{fileName}' from this extension?" + Str.Nl2
                + "The file is deleted from the extension's lib folder. Scripts that use it will stop working.",
                "Remove Library", "Remove");

            var confirm = await NavigationService.ShowMessageDialog(config);
            if (confirm != DialogResult.Yes)
                return;

            string path = Path.Combine(libFolder, fileName);
            // A file already gone is not an error. The list is refreshed either way.
            if (File.Exists(path)) File.Delete(path);

            _registry.Refresh();
            RefreshLibraries();
            StatusText = $"Removed lib/{fileName}.";
        }
        catch (Exception ex)
        {
            Log.Handle(ex, LogAspect.LogOnly);
            StatusText = $"Remove library failed: {ex.Message}";
        }
    }

    /// <summary>Rebuild <see cref="Libraries"/> from the draft's lib folder, ordered the way they load. A no-op while it is unchanged, so it is safe to call often.</summary>
    public void RefreshLibraries()
    {
        // Compared by file name in load order. Clearing and refilling only on a difference keeps
        // the bound list and its selection steady on the frequent calls from id edits and registry
        // changes.
        string[] desired = [.. LocalLibraryPathsForDraft().Select(Path.GetFileName)];
        if (desired.SequenceEqual(Libraries.Select(l => l.Name)))
            return;

        Libraries.Clear();
        foreach (var path in desired)
            Libraries.Add(new ExtensionLibraryItem(path));
        OnPropertyChanged(nameof(HasLibraries));
    }

    /// <summary>Empty the console.</summary>
    public void ClearOutput() => Output.Clear();

    /// <summary>
    /// Completions for the script editor at the caret, from a session kept only for that.
    /// </summary>
    public PluginCompletions GetCompletions(string? textBeforeCaret)
    {
        try
        {
            // Created on the first completion request and reused after. Its console sink drops all
            // output, and it has no spec.
            _completionSession ??= _host.CreateSession((_, _) => { }, null);
            return _completionSession.GetCompletions(textBeforeCaret);
        }
        catch (Exception ex)
        {
            Log.Handle(ex, LogAspect.LogOnly);
            return PluginCompletions.Empty;
        }
    }

    // ---- form <-> manifest/script ---------------------------------------

    /// <summary>Build the manifest the form currently describes.</summary>
    private PluginManifest BuildManifest()
    {
        // Sorted so that the same checkboxes always serialize to the same manifest text, whatever
        // order the set yields them in.
        string[] permissionSet       = [ .. BuildPermissionSet().Order() ];
        string[] inputMediaTypeSet   = [ .. InputMediaTypes.Where(t => t.IsSelected).Select(t => t.MediaType.ToString()) ];

        IReadOnlyList<PluginReportContribution> reports = [new PluginReportContribution
        {
            // The contribution goes under Exports or Reports by kind, and its id follows suit. The
            // name falls back to the extension's name when no report name is given.
            Id    = Kind is ExtensionKind.Export ? "export" : "report",
            Name  = string.IsNullOrWhiteSpace(ReportName) ? PluginName.Trim() : ReportName.Trim(),
            Entry = EntryName.Trim(),
        }];

        return new PluginManifest
        {
            Id               = PluginId.Trim(),
            Name             = PluginName.Trim(),
            Version          = "1.0.0",
            Description      = string.IsNullOrWhiteSpace(PluginDescription) ? null : PluginDescription.Trim(),
            Kind             = Kind.ToString().ToLowerInvariant(),
            InputMediaTypes  = inputMediaTypeSet.Length == 0 ? null : inputMediaTypeSet,
            Permissions      = permissionSet,
            Contributes      = Kind is ExtensionKind.Export ? new PluginContributions { Exports = reports } : new PluginContributions { Reports = reports },
        };
    }

    /// <summary>The permission strings the current checkboxes represent.</summary>
    private HashSet<string> BuildPermissionSet()
    {
        var set = new HashSet<string>(StringComparer.Ordinal);
        if (PermissionCaseRead) set.Add("case:read");
        if (PermissionMediaRead) set.Add("media:read");
        if (PermissionOutputWrite) set.Add("output:write");
        if (PermissionFFmpegRun) set.Add("ffmpeg:run");
        return set;
    }

    private void SetPermissions(IEnumerable<string> permissions)
    {
        // Names are normalized before the exact comparison, so the manifest's spellings map onto
        // the four checkboxes. Any other permission is dropped from the form.
        var set = permissions.Select(PluginPermissionNames.Normalize).ToHashSet(StringComparer.Ordinal);
        PermissionCaseRead = set.Contains("case:read");
        PermissionMediaRead = set.Contains("media:read");
        PermissionOutputWrite = set.Contains("output:write");
        PermissionFFmpegRun = set.Contains("ffmpeg:run");
    }

    private void SetInputMediaTypes(IEnumerable<MediaType> mediaTypes)
    {
        // Types not among KnownMediaTypes have no option and are dropped. An empty set clears
        // every option, which means all types.
        var set = mediaTypes.ToHashSet();
        foreach (var option in InputMediaTypes)
            option.IsSelected = set.Contains(option.MediaType);
    }

    // ---- registry and console --------------------------------------------

    /// <summary>Refill the installed list from the registry on the UI thread, keeping the selection where it can.</summary>
    private void HandleRegistryChanged(object? sender, EventArgs e)
    {
        // Changed can be raised off the UI thread, from the registry or from
        // RefreshInstalledPlugins' worker task. The bound list is only touched on the dispatcher.
        TaskExtensions.HandleFaulted(OblaRoContext.MainThreadDispatcher.InvokeAsyncChecked(() =>
        {
            string? selectedId = SelectedPlugin?.Id;
            InstalledPlugins.Clear();
            foreach (var plugin in _registry.Plugins)
                InstalledPlugins.Add(plugin);
            // The selection is kept by id across the refill. It falls back to the first extension,
            // or null when none are installed.
            SelectedPlugin = InstalledPlugins.FirstOrDefault(p => p.Id == selectedId) ?? InstalledPlugins.FirstOrDefault();
            RefreshLibraries();
            // Runs after the list is refilled, because it looks the open extension up in
            // InstalledPlugins.
            FollowOpenExtensionOnDisk();
        }), LogAspect.ExceptMessage);
    }

    private void HandleRunConsole(PluginConsoleLevel level, string text)
        => AddOutputMarshalled(level == PluginConsoleLevel.Error ? ConsoleEntryKind.Error : ConsoleEntryKind.Console, text);

    private void AddOutputMarshalled(ConsoleEntryKind kind, string text)
    {
        TaskExtensions.HandleFaulted(OblaRoContext.MainThreadDispatcher.InvokeAsyncChecked(() =>
        {
            AddOutput(kind, text);
        }), LogAspect.ExceptMessage);
    }

    /// <summary>Append a console entry, keeping the last 500.</summary>
    private void AddOutput(ConsoleEntryKind kind, string text)
    {
        Output.Add(new ConsoleEntry(kind, text));
        // The oldest entries go first, so the console holds at most the last 500. After a 501st
        // entry it holds entries 2 to 501.
        while (Output.Count > 500)
            Output.RemoveAt(0);
    }
}
