/*
 * Dialog contract that also carries OK/Cancel caption settings. It adds three settable caption
 * strings, two option flags and an observable list of highlighter items.
 */
using OblaRo.Collections;
using OblaRo.Devices;
using OblaRo.Models;

namespace OblaRo.ViewModels.Designations;

public interface IConfirmRemoveHighlightersViewModel : IDialogViewModel, IOkCancelCaptionConfig {
	string DeletedHighlightersCaption {
		get; set;
	}

	string AssociatedScriptsCaption {
		get; set;
	}

	string AffectedDesignationsCaption {
		get; set;
	}

	bool AssignHighlighter {
		get; set;
	}

	bool DeleteDesignations {
		get; set;
	}

	ObservableList<IItemViewModel<Highlighter>> Highlighters { get; }

	/// <summary>
	/// Null means that no highlighter item is selected.
	/// </summary>
	IItemViewModel<Highlighter>? SelectedHighlighter {
		get; set;
	}
}
