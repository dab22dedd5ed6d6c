/*
 * Dialog contract that takes depositions through AddDepositions, exposes them read-only as
 * Depositions, and has a settable Caption.
 */
using OblaRo.Devices;
using OblaRo.Models;

namespace OblaRo.ViewModels.Designations;

public interface IEditDepositionOrderViewModel : IDialogViewModel {
	public void AddDepositions(IReadOnlyList<Deposition> depos);

	IReadOnlyList<Deposition> Depositions { get; }

	string Caption { get; set; }
}
