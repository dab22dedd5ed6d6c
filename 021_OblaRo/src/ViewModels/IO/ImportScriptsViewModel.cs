/*
 * Holds the state of the case-scoped dialog that imports designation or media scripts. On Yes,
 * ValidateYesResult runs the base checks first. In CreateNew mode it then queries the case
 * repository to reject a blank or already-used ID and to ask before using a name that clashes.
 * CreateNewList and UpdateExistingRecords are kept opposite by their setters. ImportScriptMode
 * also drives the two derived mode flags. Settings are read when the view appears, and two of them
 * are saved on Yes.
 */
namespace OblaRo.ViewModels.IO;

using OblaRo.IO;
using OblaRo.IO.Import;
using OblaRo.Data;
using OblaRo.Services;

[ServiceRegistration(CreationPolicy.PerDependency, typeof(IImportScriptsViewModel))]
public class ImportScriptsViewModel : CaseScopedDialogViewModel, IImportScriptsViewModel {
	private readonly Lazy<IFileManager> _fileManager;

	public ImportScriptsViewModel(ICaseContext caseContext, Lazy<IFileManager> fileManager, IViewModelContext viewModelContext) : base(caseContext, viewModelContext) {
		_fileManager = fileManager;
		DisplayName = "Import";
	}

	/// <summary>
	/// Returning false rejects the Yes result. Only CreateNew mode adds checks here, so any other
	/// mode passes once the base validation passes.
	/// </summary>
	protected override async Task<bool> ValidateYesResult() {
		if (!await base.ValidateYesResult()) {
			return false;
		}

		switch (ImportScriptMode) {
			case ImportScriptMode.CreateNew:
				// The read repository stays open until the end of this block, including while the
				// message dialogs are shown.
				using (var repo = await CaseContext.Repository.OpenRead()) {
					string id = NewListID?.Trim() ?? string.Empty; // empty would be invalid
					// Because the ID is trimmed first, a value such as "   " becomes empty and is
					// reported as blank.
					if (string.IsNullOrWhiteSpace(id)) {
						string msg = "You must enter a valid ID that is not empty.";
						var dialog = ViewModelContext.NavigationService.CreateMessageDialog();
						dialog.Configure(message: msg, title: "Blank ID", yesCaption: "OK", noCaption: null, cancelCaption: null);
						dialog.ButtonOrder = MessageBoxButtonOrder.Default;
						dialog.Icon = MessageBoxIcon.Error;
						await dialog.ShowDialog();
						return false;
					}

					//Lookup existing records
					var range = new RecordRange(filter: new RecordFilterList(
						// Any media with the barcode:
						new MediaTypeInFilter(MediaRecord.AllMediaTypes),
						new L1BarcodeFilter(id)
						));
					// The filter matches media of every type whose level-1 barcode equals the ID.
					// A single match is enough to reject the ID.
					var existing = await repo.Select<IL1Media>(range);
					if (existing.Count > 0) {
						string msg = $"The id '{id}' conflicts with existing media.{Str.Nl2}Please select a new ID that is not currently in use.";
						var dialog = ViewModelContext.NavigationService.CreateMessageDialog();
						dialog.Configure(message: msg, title: "Blank ID", yesCaption: "OK", noCaption: null, cancelCaption: null);
						dialog.ButtonOrder = MessageBoxButtonOrder.Default;
						dialog.Icon = MessageBoxIcon.Error;
						await dialog.ShowDialog();
						return false;
					}

					// The name is optional, so a blank name skips this check. The name is compared
					// against both the names and the barcodes of the records that Find returns.
					// For example, one record whose barcode equals the name gives a total of 1,
					// and the user is asked. Any answer other than Yes returns false.
					string name = NewListName?.Trim() ?? string.Empty;
					if (!string.IsNullOrWhiteSpace(name)) {
						var sameName = await repo.Find(name);
						IReadOnlyArray<IMediaRecord> sameNames = sameName.Where(c => MediaNameComparer.Default.Equals(c.Name, name)).ToReadOnly();
						IReadOnlyArray<IMediaRecord> sameBarcodes = sameName.Where(c => BarcodeComparer.Default.Equals(c.Barcode, name)).ToReadOnly();
						if (sameNames.Count + sameBarcodes.Count > 0) {
							string msg = $"The name '{name}' conflicts with existing media.{Str.Nl2}This may cause in unexpected results when retrieving media by ID, Name, or Bates number.{Str.Nl2}Do you want to continue saving your changes?";
							var dialog = ViewModelContext.NavigationService.CreateMessageDialog();
							dialog.Configure(message: msg, title: "Conflict", yesCaption: "Yes, Save Changes", noCaption: "No, Go Back", cancelCaption: null);
							dialog.ButtonOrder = MessageBoxButtonOrder.Default;
							dialog.Icon = MessageBoxIcon.Error;
							var result = await dialog.ShowDialog();
							if (result != DialogResult.Yes) {
								return false;
							}
						}
					}
				}
				break;
		}

		return true;
	}

	public IFileManager FileManager => _fileManager.Value;

	public ImportSettings Settings => OblaRoContext.AppSettings.Import;

	private ImportFormat _format;

	/// <summary>
	/// Changing the format re-runs UpdateOptions to set the title for the new script type.
	/// </summary>
	public ImportFormat Format {
		get => _format;
		set {
			if (!Notifier.SetProperty(ref _format, value)) {
				return;
			}

			// Special handling for the UI
			UpdateOptions();
		}
	}

	private IReadOnlyArray<string>? _paths;

	public IReadOnlyArray<string>? Paths {
		get => _paths;
		set {
			if (!Notifier.SetProperty(ref _paths, value)) {
				return;
			}

			// Update button text
			UpdateOptions();
		}
	}

	private IParentRecord? _importParent;

	/// <summary>
	/// Narrows the scope of the selected records
	/// </summary>
	public IParentRecord? ImportParent {
		get => _importParent;
		set {
			if (!Notifier.SetProperty(ref _importParent, value)) {
				return;
			}

			// Update button text
			UpdateOptions();
		}
	}

	private ImportScriptMode _importScriptMode;

	/// <summary>
	/// The two derived mode flags read ImportScriptMode, so they are re-announced here.
	/// </summary>
	public ImportScriptMode ImportScriptMode {
		get => _importScriptMode;
		set {
			if (!Notifier.SetProperty(ref _importScriptMode, value)) {
				return;
			}

			OnPropertyChanged(nameof(IsImportScriptModeCreateNew));
			OnPropertyChanged(nameof(IsImportScriptModeUpdatingExisting));
		}
	}

	private bool _backupBeforeUpdating;

	public bool BackupBeforeUpdating {
		get => _backupBeforeUpdating;
		set => Notifier.SetProperty(ref _backupBeforeUpdating, value);
	}

	private string? _newListID;

	public string? NewListID {
		get => _newListID;
		set => Notifier.SetProperty(ref _newListID, value);
	}

	private string? _originalListID;

	public string? OriginalListID {
		get => _originalListID;
		set => Notifier.SetProperty(ref _originalListID, value);
	}

	private string? _newListName;

	public string? NewListName {
		get => _newListName;
		set => Notifier.SetProperty(ref _newListName, value);
	}

	private bool _applyToAllExistingIDs;

	public bool ApplyToAllExistingIDs {
		get => _applyToAllExistingIDs;
		set => Notifier.SetProperty(ref _applyToAllExistingIDs, value);
	}

	private bool _createNewList;

	/// <summary>
	/// The paired setter is told the opposite value. The recursion stops because setting an
	/// unchanged value returns early. For example, setting true when UpdateExistingRecords is
	/// already false changes nothing further.
	/// </summary>
	public bool CreateNewList {
		get => _createNewList;
		set {
			if (!Notifier.SetProperty(ref _createNewList, value)) {
				return;
			}

			UpdateExistingRecords = !value;
			OnPropertyChanged(nameof(CreateNewList));
		}
	}

	private bool _updateExistingRecords;

	public bool UpdateExistingRecords {
		get => _updateExistingRecords;
		set {
			if (!Notifier.SetProperty(ref _updateExistingRecords, value)) {
				return;
			}

			CreateNewList = !value;
			OnPropertyChanged(nameof(UpdateExistingRecords));
		}
	}

	/// <summary>
	/// Assigning false does nothing. Assigning true switches the mode and turns on the matching
	/// toggle.
	/// </summary>
	public bool IsImportScriptModeCreateNew {
		get => ImportScriptMode == ImportScriptMode.CreateNew;
		set {
			if (value) {
				ImportScriptMode = ImportScriptMode.CreateNew;

				// Automatically show corresponding toggle button:
				CreateNewList = true;
				OnPropertyChanged(nameof(CreateNewList));
			}
		}
	}

	public bool IsImportScriptModeUpdatingExisting {
		get => ImportScriptMode == ImportScriptMode.UpdateExisting;
		set {
			if (value) {
				ImportScriptMode = ImportScriptMode.UpdateExisting;

				// Automatically show corresponding toggle button:
				UpdateExistingRecords = true;
				OnPropertyChanged(nameof(UpdateExistingRecords));
			}
		}
	}

	public bool IsDesignationScript => Format.IsDesignationScript();
	public bool IsMediaScript => Format.IsMediaScript();

	#region Updates

	/// <summary>
	/// For any format other than designation or media scripts, the dialog is closed without
	/// awaiting and the guard throws.
	/// </summary>
	protected void UpdateOptions() {
		// Update button text, currently the same for both
		YesOkCaption = "Begin Import";

		// Update
		switch (Format.GetTypeFlag()) {
			case ImportFormat.DesignationScripts:
				DisplayName = "Import Designations";
				break;
			case ImportFormat.MediaScripts:
				DisplayName = "Import Media Scripts";
				break;
			default:
				DisplayName = "Import";
				TryClose(DialogResult.No).HandleFaulted();
				Guard.ThrowUnexpected(nameof(UpdateOptions));
				break;
		}
	}

	/// <summary>
	/// ImportScriptMode is not loaded here, only the two toggles. Setting CreateNewList first and
	/// then UpdateExistingRecords leaves them opposite. For example, if the saved value is true,
	/// CreateNewList stays false and UpdateExistingRecords becomes true.
	/// </summary>
	protected override void OnViewAppearing() {
		base.OnViewAppearing();

		bool updateExisting = Settings.UpdateExistingRecords;
		BackupBeforeUpdating = Settings.CreateBackupWhenUpdating;
		CreateNewList = !updateExisting;
		UpdateExistingRecords = updateExisting;

		// Updates ok button text
		UpdateOptions();
	}

	/// <summary>
	/// Only the backup flag and the update toggle are saved. The ID, the name and the mode are not
	/// stored.
	/// </summary>
	protected override Task OnYesResult() {
		// Update settings
		Settings.CreateBackupWhenUpdating = BackupBeforeUpdating;
		Settings.UpdateExistingRecords = UpdateExistingRecords;
		return Task.CompletedTask;
	}
	#endregion
}
