/*
 * Carries the choices for the import-package dialog: six flags for which kinds of content to
 * include, and six flags for which kinds may be included. IsAnyIncluded is computed from the
 * include flags, so each include setter raises a change for it after its own value changes. The
 * Can flags and Prompt are plain notifying properties. The constructor sets the prompt and the
 * title.
 */
namespace OblaRo.ViewModels.IO;

[ServiceRegistration(CreationPolicy.PerDependency, typeof(IImportPackageViewModel))]
public class ImportPackageViewModel : DialogViewModelBase, IImportPackageViewModel {
	private bool _includeNotebooks;
	private bool _includeTreatments;
	private bool _includeDocuments;
	private bool _includeAudiovisuals;
	private bool _includeDesignationLists;
	private bool _includeMediaScripts;
	private bool _canIncludeNotebooks;
	private bool _canIncludeTreatments;
	private bool _canIncludeDocuments;
	private bool _canIncludeAudiovisuals;
	private bool _canIncludeDesignationLists;
	private bool _canIncludeMediaScripts;

	/// <summary>
	/// Do we have any options to export?
	/// </summary>
	public bool IsAnyIncluded => IncludeDocuments || IncludeAudiovisuals || IncludeTreatments || IncludeNotebooks || IncludeDesignationLists || IncludeMediaScripts;

	public bool IncludeDocuments {
		get => _includeDocuments;
		set {
			if (!Notifier.SetProperty(ref _includeDocuments, value)) {
				return;
			}

			// IsAnyIncluded has no backing field, so bindings only learn that it changed from this
			// call. An unchanged value returns early and raises nothing.
			OnPropertyChanged(nameof(IsAnyIncluded));
		}
	}

	public bool IncludeAudiovisuals {
		get => _includeAudiovisuals;
		set {
			if (!Notifier.SetProperty(ref _includeAudiovisuals, value)) {
				return;
			}

			OnPropertyChanged(nameof(IsAnyIncluded));
		}
	}

	public bool IncludeTreatments {
		get => _includeTreatments;
		set {
			if (!Notifier.SetProperty(ref _includeTreatments, value)) {
				return;
			}

			OnPropertyChanged(nameof(IsAnyIncluded));
		}
	}

	public bool IncludeNotebooks {
		get => _includeNotebooks;
		set {
			if (!Notifier.SetProperty(ref _includeNotebooks, value)) {
				return;
			}

			OnPropertyChanged(nameof(IsAnyIncluded));
		}
	}

	public bool IncludeDesignationLists {
		get => _includeDesignationLists;
		set {
			if (!Notifier.SetProperty(ref _includeDesignationLists, value)) {
				return;
			}

			OnPropertyChanged(nameof(IsAnyIncluded));
		}
	}

	public bool IncludeMediaScripts {
		get => _includeMediaScripts;
		set {
			if (!Notifier.SetProperty(ref _includeMediaScripts, value)) {
				return;
			}

			OnPropertyChanged(nameof(IsAnyIncluded));
		}
	}


	/// <summary>
	/// The Can flags raise only their own change. Nothing in this class connects them to the
	/// matching Include flags or to IsAnyIncluded.
	/// </summary>
	public bool CanIncludeTreatments {
		get => _canIncludeTreatments;
		set => Notifier.SetProperty(ref _canIncludeTreatments, value);
	}

	public bool CanIncludeDocuments {
		get => _canIncludeDocuments;
		set => Notifier.SetProperty(ref _canIncludeDocuments, value);
	}

	public bool CanIncludeAudiovisuals {
		get => _canIncludeAudiovisuals;
		set => Notifier.SetProperty(ref _canIncludeAudiovisuals, value);
	}

	public bool CanIncludeNotebooks {
		get => _canIncludeNotebooks;
		set => Notifier.SetProperty(ref _canIncludeNotebooks, value);
	}

	public bool CanIncludeDesignationLists {
		get => _canIncludeDesignationLists;
		set => Notifier.SetProperty(ref _canIncludeDesignationLists, value);
	}

	public bool CanIncludeMediaScripts {
		get => _canIncludeMediaScripts;
		set => Notifier.SetProperty(ref _canIncludeMediaScripts, value);
	}

	private string _prompt;

	public string Prompt {
		get => _prompt;
		set => Notifier.SetProperty(ref _prompt, value);
	}

	/// <summary>
	/// All include flags start false, so IsAnyIncluded is false until one of them is set.
	/// </summary>
	public ImportPackageViewModel(IViewModelContext viewModelContext) : base(viewModelContext) {
		Prompt = "Include";
		DisplayName = "Import Package";
	}
}
