/*
 * Dialog contract that exposes one read-only store view model, StoreModel.
 */
using OblaRo.Devices;

namespace OblaRo.ViewModels.Designations;

public interface IManageProSyncCreditsViewModel : IDialogViewModel {
	IAutoSyncStoreViewModel StoreModel { get; }
}
