/*
 * Keeps one shared, lazily built list of every command and gives typed access to it. On first
 * read, All scans loaded assemblies whose full name starts with "OblaRo" for exported interfaces
 * that derive from ICommand and whose names end in "Command". It resolves each interface through
 * the Autofac lifetime scope, sorts the results by DisplayName and caches the list. Get and every
 * convenience property search that cached list with Single. The command manager calls NotifyAll
 * after invalidating commands on the main thread, and the undo and redo hotkeys are read through
 * from that manager.
 */
using Autofac;

using OblaRo.Collections;
using OblaRo.Commands.Designations;
using OblaRo.Reporting;

using System.Reflection;


namespace OblaRo.Commands;

/// <summary>
/// Provides an implementation of <see cref="ICommands"/>.
/// </summary>
[ServiceRegistration(CreationPolicy.Singleton, typeof(ICommands))]
public class Commands : ObservableObject, ICommands
{
  /// <summary>
  /// Source of every command instance in All; each discovered interface is resolved from this scope
  /// once, when the list is built.
  /// </summary>
  private readonly ILifetimeScope _lifetimeScope;
  /// <summary>
  /// Stays null until All is first read, and is never cleared after that. Assemblies loaded after
  /// that first read are not scanned.
  /// </summary>
  private IReadOnlyArray<ICommand> _all;

  /// <summary>
  /// The three group objects and the manager are stored as given; no command is resolved here,
  /// because discovery waits for the first read of All.
  /// </summary>
  public Commands(
    ICommandManager commandManager,
    IAnnotationCommands annotations, IDesignationCommands designations, IPresentationCommands presentation, ILifetimeScope lifetimeScope)
  {
    CommandManager = commandManager;
    _lifetimeScope = lifetimeScope;
    Annotations = annotations;
    Designations = designations;
    Presentation = presentation;
  }

  /// <summary>
  /// Broadcasts property-changed notification about commands available from the ICommands interface.
  /// </summary>
  public void NotifyAll()
  {
    // Each public property is tested against this type, so only properties typed as ICommand or a
    // derived interface are announced.
    var mainCommandType = typeof(ICommand);

    // GetType() returns the runtime type, so public properties added by a subclass are included.
    // Group properties such as Annotations are announced only if their declared type derives from
    // ICommand.
    foreach (var property in GetType().GetProperties())
    {
      if (mainCommandType.IsAssignableFrom(property.PropertyType))
      {
        // Only the name is raised; the getter runs again when a binding re-reads it, and that read
        // goes through Get and All.
        OnPropertyChanged(property.Name);
      }
    }
  }

  /// <summary>
  /// Gets {TCommand} by CommandType, instead of by the concrete implementation.
  /// </summary>
  public TCommand Get<TCommand>() where TCommand : ICommand
  {
    // Single throws if no command in All implements TCommand, or if more than one does. For
    // example, if two discovered interfaces both resolve to objects implementing TCommand, the
    // lookup fails rather than picking one.
    return All.OfType<TCommand>().Single();
  }

  /// <summary>
  /// Gets the <see cref="ICommand"/> of {type}. Use <see cref="Get"/> to be
  /// more precise about the command type.
  /// </summary>
  public ICommand Get(Type commandType)
  {
    // IsInstanceOfType serves as the predicate, so the same exactly-one rule holds. Passing a
    // broad type such as typeof(ICommand) matches every command and throws unless All holds
    // exactly one.
    return All.Single(commandType.IsInstanceOfType);
  }



  /// <summary>
  /// The manager that owns the hotkeys; this class reads from it and never changes it.
  /// </summary>
  protected ICommandManager CommandManager { get; }

  /// <summary>
  /// Read through on every access, so a value the manager later assigns with its protected setter
  /// is seen here.
  /// </summary>
  public IHotkey UndoHotkey
  {
    get { return CommandManager.UndoHotkey; }
  }
  public IHotkey RedoHotkey
  {
    get { return CommandManager.RedoHotkey;}
  }

  public IReadOnlyArray<ICommand> All
  {
    get
    {
      // The first read builds the list and later reads return the cache. If any resolve call
      // throws, _all stays null and the next read tries the whole scan again.
      if (_all == null)
      {
        // Searches only assemblies already loaded whose full name begins with "OblaRo".
        var assemblies = AppDomain.CurrentDomain.GetAssemblies().Where(a => a.FullName.StartsWith("OblaRo"));
        // t?.IsInterface guards against null entries. ICommand itself is excluded explicitly
        // because its name also ends in "Command" and it is assignable to itself. IExitCommand
        // passes all three tests; an interface that derives from ICommand but is named without the
        // suffix is skipped.
        var types = assemblies.SelectMany(a => a.ExportedTypes)
          .Where(t => t?.IsInterface == true && typeof(ICommand).IsAssignableFrom(t) && t.Name.EndsWith("Command"))
          .Where(t => t != typeof(ICommand) && t != typeof(ICommand<>));

        // The discovered types are materialized before resolving, so the assembly scan runs once
        // per build.
        var commands = types.ToReadOnly();

        // The list is ordered by DisplayName, so every loop over All, including the manager's
        // invalidation loop, visits commands alphabetically by display name.
        _all = commands.Select(t => (ICommand)_lifetimeScope.Resolve(t))
          .OrderBy(c => c.DisplayName)
          .ToReadOnly();
      }

      return _all;
    }
  }

  /// <summary>
  /// Gets a collection of commands which currently provide hotkey combinations.
  /// </summary>
  public IReadOnlyArray<ICommand> Hotkeyed
  {
    // Rebuilt on every read. A null Hotkey makes the comparison null == false, which is false, so
    // commands without a hotkey drop out just as those whose hotkey IsNone does.
    get { return All.Where(a => a.Hotkey?.IsNone == false).ToReadOnly(); }
  }

  // Collection Groups ///////////////////////////////////////////////////////
  #region Collections

  public IAnnotationCommands Annotations
  {
    // The three groups are set once in the constructor and held apart from the reflection-built
    // All list.
    get;
  }

  public IDesignationCommands Designations
  {
    get;
  }

  public IPresentationCommands Presentation
  {
    get;
  }
  #endregion

  // All Commands (conveinience accessors) ///////////////////////////////////
  #region Convenience Accessors

  public ICheckForUpdatesCommand CheckForUpdates
  {
    // Every convenience accessor calls Get on each read, which runs a Single scan of All. The
    // first read of any of them triggers command discovery if All has not been built yet.
    get { return Get<ICheckForUpdatesCommand>(); }
  }

  public IContactOblaRoCommand ContactOblaRo
  {
    get { return Get<IContactOblaRoCommand>(); }
  }

  public IShowOnlineHelpCenterCommand ShowOnlineHelpCenter
  {
    get { return Get<IShowOnlineHelpCenterCommand>(); }
  }

  public ISendFeedbackCommand SendFeedback
  {
    get { return Get<ISendFeedbackCommand>(); }
  }

  public IExitCommand Exit
  {
    get { return Get<IExitCommand>(); }
  }

  /// <summary>
  /// Like the others, this throws if discovery found no resolved command implementing the
  /// interface.
  /// </summary>
  public IFeatureNotImplementedCommand FeatureNotImplemented
  {
    get { return Get<IFeatureNotImplementedCommand>(); }
  }

  public INewCaseCommand NewCase
  {
    get { return Get<INewCaseCommand>(); }
  }

  public IOpenCaseCommand OpenCase
  {
    get { return Get<IOpenCaseCommand>(); }
  }

  public IOpenLastCaseCommand OpenLastCase
  {
    get { return Get<IOpenLastCaseCommand>(); }
  }

  public IOpenWorkspaceCommand OpenWorkspace
  {
    get { return Get<IOpenWorkspaceCommand>(); }
  }

  public IOpenUserWorkspaceCommand OpenUserWorkspace
  {
    get { return Get<IOpenUserWorkspaceCommand>(); }
  }

  public IOpenWorkspacePresetCommand OpenWorkspacePreset
  {
    get { return Get<IOpenWorkspacePresetCommand>(); }
  }

  public IOpenInBrowserCommand OpenInBrowser
  {
    get { return Get<IOpenInBrowserCommand>(); }
  }

  public IOpenInFilesystemCommand OpenInFilesystem
  {
    get { return Get<IOpenInFilesystemCommand>(); }
  }

  public IOpenLocalWorkspaceFolderCommand OpenLocalWorkspaceFolder
  {
    get { return Get<IOpenLocalWorkspaceFolderCommand>(); }
  }

  public IClearRecentCasesCommand ClearRecentCases
  {
    get { return Get<IClearRecentCasesCommand>(); }
  }

  public IOptimizeMediaCommand OptimizeMedia
  {
    get { return Get<IOptimizeMediaCommand>(); }
  }

  public IRefreshCaseCommand RefreshCase
  {
    get { return Get<IRefreshCaseCommand>(); }
  }

  public IRegisterMediaCommand RegisterMedia
  {
    get { return Get<IRegisterMediaCommand>(); }
  }

  public IReleaseLicenseCommand ReleaseLicense
  {
    get { return Get<IReleaseLicenseCommand>(); }
  }

  public IManageLicensesCommand ManageLicenses
  {
    get { return Get<IManageLicensesCommand>(); }
  }

  public IResetSettingsCommand ResetSettings
  {
    get { return Get<IResetSettingsCommand>(); }
  }

  public ISaveWorkspaceCommand SaveWorkspace
  {
    get { return Get<ISaveWorkspaceCommand>(); }
  }

  public ISaveUserWorkspaceCommand SaveUserWorkspace
  {
    get { return Get<ISaveUserWorkspaceCommand>(); }
  }

  public ISearchMediaBarCommand SearchMediaBar
  {
    get { return Get<ISearchMediaBarCommand>(); }
  }

  public ICreateHotkeyCardCommand CreateHotkeyCard
  {
    get { return Get<ICreateHotkeyCardCommand>(); }
  }

  public IImportCommand Import
  {
    get { return Get<IImportCommand>(); }
  }

  public IExportCommand Export
  {
    get { return Get<IExportCommand>(); }
  }

  public ICreateReportCommand CreateReport
  {
    get { return Get<ICreateReportCommand>(); }
  }

  public IDeleteRecordsCommand DeleteRecords
  {
    get { return Get<IDeleteRecordsCommand>(); }
  }

  public IDeskewPagesCommand DeskewPages
  {
    get { return Get<IDeskewPagesCommand>(); }
  }

  public IPrintCommand Print
  {
    get { return Get<IPrintCommand>(); }
  }

  public IRenameDisplayCommand RenameDisplay
  {
    get { return Get<IRenameDisplayCommand>(); }
  }

  public IAddBatesNumbersCommand AddBatesNumbers
  {
    get { return Get<IAddBatesNumbersCommand>(); }
  }

  public IRemoveBatesNumbersCommand RemoveBatesNumbers
  {
    get { return Get<IRemoveBatesNumbersCommand>(); }
  }

  public IMarkMediaAsAdmittedCommand MarkMediaAsAdmitted
  {
    get { return Get<IMarkMediaAsAdmittedCommand>(); }
  }

  public IUnmarkMediaAsAdmittedCommand UnmarkMediaAsAdmitted
  {
    get { return Get<IUnmarkMediaAsAdmittedCommand>(); }
  }

  public IMarkL1MediaAsAdmittedCommand MarkL1MediaAsAdmitted
  {
    get { return Get<IMarkL1MediaAsAdmittedCommand>(); }
  }

  public IRemapMediaFilesCommand RemapMediaFiles
  {
    get { return Get<IRemapMediaFilesCommand>(); }
  }

  public IEditRecordsCommand EditRecords
  {
    get { return Get<IEditRecordsCommand>(); }
  }

  public IAddNewRecordCommand AddNewRecord
  {
    get { return Get<IAddNewRecordCommand>(); }
  }

  public IRenumberIdsCommand RenumberIds
  {
    get { return Get<IRenumberIdsCommand>(); }
  }

  public IRotatePagesCommand RotatePages
  {
    get { return Get<IRotatePagesCommand>(); }
  }

  public IImageExportCommand ImageExport
  {
    get { return Get<IImageExportCommand>(); }
  }

  public IVideoExportCommand VideoExport
  {
    get { return Get<IVideoExportCommand>(); }
  }

  public IMediaExportCommand MediaExport
  {
    get { return Get<IMediaExportCommand>(); }
  }

  public IEditHighlightersCommand EditHighlighters
  {
    get { return Get<IEditHighlightersCommand>(); }
  }

  public IAddExhibitStickerCommand AddExhibitSticker
  {
    get { return Get<IAddExhibitStickerCommand>(); }
  }

  public ICreateDocumentCommand CreateDocument
  {
    get { return Get<ICreateDocumentCommand>(); }
  }

  public IShowPreferencesViewCommand ShowPreferencesView
  {
    get { return Get<IShowPreferencesViewCommand>(); }
  }

  /// <summary>
  /// The property name differs from its interface's name, and NotifyAll raises the property name
  /// "ShowFileBrowser", so bindings must use that name.
  /// </summary>
  public IShowFileBrowserViewCommand ShowFileBrowser
  {
    get { return Get<IShowFileBrowserViewCommand>(); }
  }

  public IShowLogViewCommand ShowLogView
  {
    get { return Get<IShowLogViewCommand>(); }
  }

  public IShowPerformanceMonitorViewCommand ShowPerformanceMonitorView
  {
    get { return Get<IShowPerformanceMonitorViewCommand>(); }
  }

  public IRunPresentationBenchmarkCommand RunPresentationBenchmark
  {
    get { return Get<IRunPresentationBenchmarkCommand>(); }
  }

  public IShowDesignationsSidebarViewCommand ShowDesignationsSidebar
  {
    get { return Get<IShowDesignationsSidebarViewCommand>(); }
  }

  public IShowMediaScriptsSidebarViewCommand ShowMediaScriptsSidebar
  {
    get { return Get<IShowMediaScriptsSidebarViewCommand>(); }
  }

  public IShowTimelineScriptsSidebarViewCommand ShowTimelineScriptsSidebar
  {
    get { return Get<IShowTimelineScriptsSidebarViewCommand>(); }
  }

  public IShowNotebooksSidebarViewCommand ShowNotebooksSidebar
  {
    get { return Get<IShowNotebooksSidebarViewCommand>(); }
  }

  public IShowDesignationsSidebarWithSelectedViewCommand ShowDesignationsSidebarWithSelected
  {
    get { return Get<IShowDesignationsSidebarWithSelectedViewCommand>(); }
  }

  public IShowMediaScriptsSidebarWithSelectedViewCommand ShowMediaScriptsSidebarWithSelected
  {
    get { return Get<IShowMediaScriptsSidebarWithSelectedViewCommand>(); }
  }

  public IShowTimelineScriptsSidebarWithSelectedViewCommand ShowTimelineScriptsSidebarWithSelected
  {
    get { return Get<IShowTimelineScriptsSidebarWithSelectedViewCommand>(); }
  }

  public IShowNotebooksSidebarWithSelectedViewCommand ShowNotebooksSidebarWithSelected
  {
    get { return Get<IShowNotebooksSidebarWithSelectedViewCommand>(); }
  }

  public IShowPropertiesViewCommand ShowPropertiesView
  {
    get { return Get<IShowPropertiesViewCommand>(); }
  }

  /// <summary>
  /// This resolves one command instance; any view type it targets is supplied when the command is
  /// executed, not chosen here.
  /// </summary>
  public IShowViewTypeCommand ShowViewType
  {
    get { return Get<IShowViewTypeCommand>(); }
  }

  public IShowDesignationEditorViewCommand ShowDesignationEditorView
  {
    get { return Get<IShowDesignationEditorViewCommand>(); }
  }

  public IShowViewerViewCommand ShowViewerView
  {
    get { return Get<IShowViewerViewCommand>(); }
  }

  public IShowDesignationsWizardViewCommand ShowDesignationsWizardView
  {
    get { return Get<IShowDesignationsWizardViewCommand>(); }
  }

  public IShowTranscriptSyncherViewCommand ShowTranscriptSyncherView
  {
    get { return Get<IShowTranscriptSyncherViewCommand>(); }
  }

  public IShowProSyncQueueViewCommand ShowProSyncQueueView
  {
    get { return Get<IShowProSyncQueueViewCommand>(); }
  }

  public IShowExtensionStudioCommand ShowExtensionStudio
  {
    get { return Get<IShowExtensionStudioCommand>(); }
  }

  public IRunPluginReportCommand RunPluginReport
  {
    get { return Get<IRunPluginReportCommand>(); }
  }

  public IInstallPluginPackageCommand InstallPluginPackage
  {
    get { return Get<IInstallPluginPackageCommand>(); }
  }

  public IShowDatabaseToolsCommand ShowDatabaseTools
  {
    get { return Get<IShowDatabaseToolsCommand>(); }
  }

  public IShowDashboardViewCommand ShowDashboardView
  {
    get { return Get<IShowDashboardViewCommand>(); }
  }

  public IHideDashboardViewCommand HideDashboardView
  {
    get { return Get<IHideDashboardViewCommand>(); }
  }

  public IShowUnifiedSearchViewCommand ShowUnifiedSearchView
  {
    get { return Get<IShowUnifiedSearchViewCommand>(); }
  }

  public IShowHelpTopicCommand ShowHelpTopic
  {
    get { return Get<IShowHelpTopicCommand>(); }
  }

  public IAddDesignationCommand AddDesignation
  {
    get { return Get<IAddDesignationCommand>(); }
  }

  public ICollapseAllTreeNodesCommand CollapseAllTreeNodes
  {
    // Adding a new accessor needs only an interface that meets the discovery rules and has one
    // registered implementation; NotifyAll picks up the property by reflection.
    get { return Get<ICollapseAllTreeNodesCommand>(); }
  }
  #endregion
}
