/*
 * Search dialog contract with a settable Query, observable Results and Sources, a nullable
 * selection, and methods to move the selection, toggle a source and run the selected result.
 */
using OblaRo.Collections;

namespace OblaRo.ViewModels;

public interface IUnifiedSearchViewModel : IDialogViewModel {
	string Query { get; set; }
	IReadOnlyObservableList<UnifiedSearchResultViewModel> Results { get; }
	UnifiedSearchResultViewModel? SelectedResult { get; set; }
	IReadOnlyObservableList<UnifiedSearchSourceViewModel> Sources { get; }
	void MoveSelection(int delta);
	void ToggleSource(int index);
	Task ExecuteSelected();
}
