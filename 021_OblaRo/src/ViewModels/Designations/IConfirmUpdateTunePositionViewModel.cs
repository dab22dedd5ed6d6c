/*
 * Dialog contract that adds a single settable SupressConfirmation flag to the base dialog.
 */
using OblaRo.Devices;

namespace OblaRo.ViewModels.Designations;

public interface IConfirmUpdateTunePositionViewModel : IDialogViewModel {
	bool SupressConfirmation { get; set; }
}
