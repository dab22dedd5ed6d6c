/*
 * Dialog view model contract that exposes a single read-only Link.
 */
using OblaRo.Devices;
using OblaRo.Models;

namespace OblaRo.ViewModels.Designations;

public interface IAddLinkViewModel : IDialogViewModel {
	Link Link { get; }
}
