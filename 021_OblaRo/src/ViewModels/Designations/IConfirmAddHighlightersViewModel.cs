/*
 * Dialog contract whose settable Highlighters array holds the highlighters presented for
 * confirmation.
 */
using OblaRo.Collections;
using OblaRo.Devices;
using OblaRo.Models;

namespace OblaRo.ViewModels.Designations;

public interface IConfirmAddHighlightersViewModel : IDialogViewModel {
	IReadOnlyArray<Highlighter> Highlighters { get; set; }
}
