/*
 * Dialog contract that pairs a transcript and its observable lines with settable Deposition,
 * Designation and nullable TopLine. It also offers page-jump and find, find-next and find-previous
 * commands.
 */
using OblaRo.Collections;
using OblaRo.Devices;
using OblaRo.Models;

namespace OblaRo.ViewModels.Designations;

public interface IEditTranscriptTextViewModel : IDialogViewModel {
	ITranscriptViewModel Transcript { get; }

	ObservableList<ITranscriptLineViewModel> Lines { get; }

	Deposition Deposition {
		get; set;
	}

	Designation Designation {
		get; set;
	}

	PageLine? TopLine {
		get; set;
	}

	void GoToSelectedPage();

	void FindNext();

	void FindPrevious();

	void Find();
}
