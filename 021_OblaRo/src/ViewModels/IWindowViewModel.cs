/*
 * Closeable view model contract that adds a settable display name and an always-on-top flag.
 */
using System.ComponentModel;
using OblaRo.Devices;

namespace OblaRo.ViewModels;

public interface IWindowViewModel : ICloseableViewModel {
	string DisplayName { get; set; }
	bool IsAlwaysOnTop { get; set; }
}
