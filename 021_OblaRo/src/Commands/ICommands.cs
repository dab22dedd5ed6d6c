/*
 * Exposes the application's commands two ways: as typed properties, and generically through Get or
 * the All and Hotkeyed arrays. Annotation, presentation and designation commands sit behind
 * grouped interfaces. The rest are flat properties, with view commands listed after the general
 * ones. Undo and redo hotkeys appear here as well as on ICommandManager.
 */
namespace OblaRo.Commands;

using Annotations;
using Collections;

public interface ICommands
{
	void NotifyAll();
	
	/// <summary>
	/// The generic Get is constrained to ICommand, so a typed command comes back without a cast.
	/// </summary>
	TCommand Get<TCommand>() where TCommand : ICommand;

	/// <summary>
	/// The Type overload returns the base ICommand and leaves any cast to the caller.
	/// </summary>
	ICommand Get(Type commandType);

	/// <summary>
	/// This is the same pair of hotkeys as on ICommandManager. Code that holds only ICommands can
	/// still read the undo and redo keys.
	/// </summary>
	IHotkey UndoHotkey { get; }
	IHotkey RedoHotkey { get; }
	
	/// <summary>
	/// These three members return grouped interfaces rather than commands. IAnnotationCommands, for
	/// example, holds the drawing tools and color presets.
	/// </summary>
	IPresentationCommands Presentation { get; }
	IAnnotationCommands Annotations { get; }
	IDesignationCommands Designations { get; }

	/// <summary>
	/// Both arrays are read-only and typed as the base ICommand. Code iterating them sees only the
	/// shared members and must cast to reach the typed ones.
	/// </summary>
	IReadOnlyArray<ICommand> All { get; }
	IReadOnlyArray<ICommand> Hotkeyed { get; }
	
	ICheckForUpdatesCommand CheckForUpdates { get; }
	IContactOblaRoCommand ContactOblaRo { get; }
	IShowOnlineHelpCenterCommand ShowOnlineHelpCenter { get; }
	ISendFeedbackCommand SendFeedback { get; }

	/// <summary>
	/// The flat commands from here cover records, cases, workspaces, media, licenses and exports.
	/// The interface enforces no meaning in their order.
	/// </summary>
	IDeleteRecordsCommand DeleteRecords { get; }
	IDeskewPagesCommand DeskewPages { get; }
	IExitCommand Exit { get; }
	IExportCommand Export { get; }
	IFeatureNotImplementedCommand FeatureNotImplemented { get; }
	IImportCommand Import { get; }
	ICreateReportCommand CreateReport { get; }
	ICreateHotkeyCardCommand CreateHotkeyCard { get; }
	INewCaseCommand NewCase { get; }
	IOpenCaseCommand OpenCase { get; }
	IOpenLastCaseCommand OpenLastCase { get; }
	IOpenWorkspaceCommand OpenWorkspace { get; }
	IOpenUserWorkspaceCommand OpenUserWorkspace { get; }
	IOpenWorkspacePresetCommand OpenWorkspacePreset { get; }
	IOpenInBrowserCommand OpenInBrowser { get; }
	IOpenInFilesystemCommand OpenInFilesystem { get; }
	IClearRecentCasesCommand ClearRecentCases { get; }
	IOpenLocalWorkspaceFolderCommand OpenLocalWorkspaceFolder { get; }
	IOptimizeMediaCommand OptimizeMedia { get; }
	IPrintCommand Print { get; }
	IRefreshCaseCommand RefreshCase { get; }
	IRegisterMediaCommand RegisterMedia { get; }
	IReleaseLicenseCommand ReleaseLicense { get; }
	IManageLicensesCommand ManageLicenses { get; }
	IAddExhibitStickerCommand AddExhibitSticker { get; }
	ICreateDocumentCommand CreateDocument { get; }
	IRenameDisplayCommand RenameDisplay { get; }
	IAddBatesNumbersCommand AddBatesNumbers { get; }
	IRemoveBatesNumbersCommand RemoveBatesNumbers { get; }
	IMarkMediaAsAdmittedCommand MarkMediaAsAdmitted { get; }
	/// <summary>
	/// MarkL1MediaAsAdmitted is a separate type from MarkMediaAsAdmitted, while only one unmark
	/// command is declared.
	/// </summary>
	IMarkL1MediaAsAdmittedCommand MarkL1MediaAsAdmitted { get; }
	IUnmarkMediaAsAdmittedCommand UnmarkMediaAsAdmitted { get; }
	IRemapMediaFilesCommand RemapMediaFiles { get; }
	IEditRecordsCommand EditRecords { get; }
	IAddNewRecordCommand AddNewRecord { get; }
	IRenumberIdsCommand RenumberIds { get; }
	IResetSettingsCommand ResetSettings { get; }
	/// <summary>
	/// ImageExport, VideoExport and MediaExport are declared apart from the general Export command
	/// above.
	/// </summary>
	IImageExportCommand ImageExport { get; }
	IVideoExportCommand VideoExport { get; }
	IMediaExportCommand MediaExport { get; }
	IEditHighlightersCommand EditHighlighters { get; }
	IRotatePagesCommand RotatePages { get; }
	ISaveWorkspaceCommand SaveWorkspace { get; }
	ISaveUserWorkspaceCommand SaveUserWorkspace { get; }
	ISearchMediaBarCommand SearchMediaBar { get; }

	// View Commands
	IShowPreferencesViewCommand ShowPreferencesView { get; }
	IShowFileBrowserViewCommand ShowFileBrowser { get; }
	IShowDatabaseToolsCommand ShowDatabaseTools { get; }
	IShowDesignationsSidebarViewCommand ShowDesignationsSidebar { get; }
	IShowMediaScriptsSidebarViewCommand ShowMediaScriptsSidebar { get; }
	IShowTimelineScriptsSidebarViewCommand ShowTimelineScriptsSidebar { get; }
	IShowNotebooksSidebarViewCommand ShowNotebooksSidebar { get; }
	/// <summary>
	/// Each of the four sidebar commands above has a WithSelected twin of its own type. The twins
	/// are declared after all the plain versions.
	/// </summary>
	IShowDesignationsSidebarWithSelectedViewCommand ShowDesignationsSidebarWithSelected { get; }
	IShowMediaScriptsSidebarWithSelectedViewCommand ShowMediaScriptsSidebarWithSelected { get; }
	IShowTimelineScriptsSidebarWithSelectedViewCommand ShowTimelineScriptsSidebarWithSelected { get; }
	IShowNotebooksSidebarWithSelectedViewCommand ShowNotebooksSidebarWithSelected { get; }
	IShowLogViewCommand ShowLogView { get; }
	IShowPerformanceMonitorViewCommand ShowPerformanceMonitorView { get; }
	IRunPresentationBenchmarkCommand RunPresentationBenchmark { get; }
	IShowPropertiesViewCommand ShowPropertiesView { get; }
	IShowViewTypeCommand ShowViewType { get; }
	IShowDesignationEditorViewCommand ShowDesignationEditorView { get; }
	IShowViewerViewCommand ShowViewerView { get; }
	IShowDesignationsWizardViewCommand ShowDesignationsWizardView { get; }
	IShowTranscriptSyncherViewCommand ShowTranscriptSyncherView { get; }
	IShowProSyncQueueViewCommand ShowProSyncQueueView { get; }
	IShowExtensionStudioCommand ShowExtensionStudio { get; }
	IRunPluginReportCommand RunPluginReport { get; }
	IInstallPluginPackageCommand InstallPluginPackage { get; }
	/// <summary>
	/// Dashboard is the only view here with both a show and a hide command.
	/// </summary>
	IShowDashboardViewCommand ShowDashboardView { get; }
	IHideDashboardViewCommand HideDashboardView { get; }
	IShowUnifiedSearchViewCommand ShowUnifiedSearchView { get; }
	IShowHelpTopicCommand ShowHelpTopic { get; }
	
	ICollapseAllTreeNodesCommand CollapseAllTreeNodes { get; }
}
