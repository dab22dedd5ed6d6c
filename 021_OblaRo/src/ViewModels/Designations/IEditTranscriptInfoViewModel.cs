/*
 * Dialog contract of settable transcript details. It holds deponent names, a non-deposition name
 * with its flag, an optional date, a path, line format limits and a CanEditFormat flag.
 */
using OblaRo.Devices;

namespace OblaRo.ViewModels.Designations;

public interface IEditTranscriptInfoViewModel : IDialogViewModel {
	string DeponentFirstName {
		get; set;
	}

	string DeponentLastName {
		get; set;
	}

	string NonDepoTranscriptName {
		get; set;
	}

	DateTime? Date {
		get; set;
	}

	string Path {
		get; set;
	}

	bool IsNonDepoTranscript {
		get; set;
	}

	int LinesPerPage {
		get; set;
	}

	int MaxLineLength {
		get; set;
	}

	bool CanEditFormat {
		get; set;
	}
}
