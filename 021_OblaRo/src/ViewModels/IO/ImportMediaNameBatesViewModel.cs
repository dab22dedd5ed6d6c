/*
 * Holds the state of the dialog that imports media names or Bates numbers, using the app-wide
 * import settings as its saved defaults. When the view appears it copies those settings into its
 * own properties, and a Yes result writes the edited values back. Setting Format, Paths or
 * ImportParent re-runs UpdateOptions, which sets the title, the OK caption and which option groups
 * are visible. A format other than the two supported ones closes the dialog and throws.
 */
namespace OblaRo.ViewModels.IO;

using OblaRo.IO;
using OblaRo.IO.Import;
using OblaRo.Data;

[ServiceRegistration(CreationPolicy.PerDependency, typeof(IImportMediaNameBatesViewModel))]
public class ImportMediaNameBatesViewModel : DialogViewModelBase, IImportMediaNameBatesViewModel {
	private readonly Lazy<IFileManager> _fileManager;

	public ImportMediaNameBatesViewModel(Lazy<IFileManager> fileManager, IViewModelContext viewModelContext) : base(viewModelContext) {
		_fileManager = fileManager;
		DisplayName = "Import";
	}

	public IFileManager FileManager => _fileManager.Value;

	public ImportSettings Settings => OblaRoContext.AppSettings.Import;

	private bool _isDelimiterVisible;
	private bool _isCustomDelimiterVisible;

	private bool _areBatesNumberOptionsVisible;
	private string? _customDelimiter;

	private Option<string>? _selectedDelimiter;
	private bool _assignBatesToEnd;
	private bool _skipExistingBates;
	private bool _warnOnDupeBates;


	private ImportFormat _format;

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

	public Option<string>? SelectedDelimiter {
		get => _selectedDelimiter;
		set {
			if (!Notifier.SetProperty(ref _selectedDelimiter, value)) {
				return;
			}

			// Update model
			IsCustomDelimiterVisible = value != null && value.Value == null;
		}
	}

	public bool IsDelimiterVisible {
		get => _isDelimiterVisible;
		set => Notifier.SetProperty(ref _isDelimiterVisible, value);
	}

	public string? CustomDelimiter {
		get => _customDelimiter;
		set => Notifier.SetProperty(ref _customDelimiter, value);
	}

	public bool IsCustomDelimiterVisible {
		get => _isCustomDelimiterVisible;
		set => Notifier.SetProperty(ref _isCustomDelimiterVisible, value);
	}

	public bool AreBatesNumberOptionsVisible {
		get => _areBatesNumberOptionsVisible;
		set => Notifier.SetProperty(ref _areBatesNumberOptionsVisible, value);
	}

	public bool AssignBatesToEnd {
		get => _assignBatesToEnd;
		set => Notifier.SetProperty(ref _assignBatesToEnd, value);
	}

	public bool WarnOnDupeBates {
		get => _warnOnDupeBates;
		set => Notifier.SetProperty(ref _warnOnDupeBates, value);
	}

	public bool SkipExistingBates {
		get => _skipExistingBates;
		set => Notifier.SetProperty(ref _skipExistingBates, value);
	}


	#region Updates

	/// <summary>
	/// The visibility flags are cleared first so that switching formats leaves nothing stale. For
	/// example, going from Bates numbers to names hides the Bates options again. For
	/// MediaBatesNumbers the title becomes "Import Bates Numbers" and both groups are shown.
	/// </summary>
	protected void UpdateOptions() {
		// Reset
		AreBatesNumberOptionsVisible = false;
		IsDelimiterVisible = false;
		// Currently the same for IMB
		YesOkCaption = "Begin Import";

		// Update
		switch (Format.GetTypeFlag()) {
			case ImportFormat.MediaNames:
				DisplayName = "Import Names";
				IsDelimiterVisible = true;
				break;
			case ImportFormat.MediaBatesNumbers:
				DisplayName = "Import Bates Numbers";
				AreBatesNumberOptionsVisible = true;
				IsDelimiterVisible = true;
				break;
			default:
				DisplayName = "Import";
				// The close is started without being awaited, and then the unexpected-value guard
				// throws.
				TryClose(DialogResult.No).HandleFaulted();
				Guard.ThrowUnexpected(nameof(UpdateOptions));
				break;
		}
	}

	protected override void OnViewAppearing() {
		base.OnViewAppearing();

		// Friendly options
		CustomDelimiter = Settings.CustomDelimiter;
		// If the saved delimiter is not among the options, the first option is used. If the list
		// is empty, the selection is null. The custom option stands for the saved custom text.
		SelectedDelimiter = Settings.DelimiterOptions.FirstOrDefault(d => d != null && (d.Value ?? Settings.CustomDelimiter) == Settings.Delimiter) ?? Settings.DelimiterOptions.FirstOrDefault();

		// The Bates flags are loaded even for the names format, where their controls stay hidden.
		// This means a later Yes writes them back unchanged.
		AssignBatesToEnd = Settings.AssignBatesNumbersToEnd;
		SkipExistingBates = Settings.SkipExistingBatesNumbers;
		WarnOnDupeBates = Settings.WarnOnDuplicateBatesNumbers;

		// Updates ok button text
		UpdateOptions();
	}

	protected override Task OnYesResult() {
		// Update settings
		Settings.CustomDelimiter = CustomDelimiter ?? Settings.CustomDelimiter;
		// Choosing the custom option (null Value) imports with the custom text stored above.
		Settings.Delimiter = SelectedDelimiter is null ? Settings.Delimiter : SelectedDelimiter.Value ?? Settings.CustomDelimiter;
		Settings.AssignBatesNumbersToEnd = AssignBatesToEnd;
		Settings.SkipExistingBatesNumbers = SkipExistingBates;
		Settings.WarnOnDuplicateBatesNumbers = WarnOnDupeBates;

		return Task.CompletedTask;
	}
	#endregion
}
