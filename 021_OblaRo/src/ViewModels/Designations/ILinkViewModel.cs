/*
 * Two contracts: ILinkTuningHost has async delete, tune and reset-tuning calls that each take a
 * link, and ILinkViewModel is an editable Link item with begin/cancel/commit editing and tuning
 * state.
 */
using OblaRo.Devices;
using OblaRo.Models;

namespace OblaRo.ViewModels.Designations;

public interface ILinkTuningHost {
	Task DeleteLink(ILinkViewModel link);
	Task TuneLink(ILinkViewModel link);
	Task ResetLinkTuning(ILinkViewModel link);
}

public interface ILinkViewModel : IItemViewModel<Link> {
	event EventHandler<ChangeEventArgs<string>> MediaIdChanged;

	public void BeginEdit();

	public void CancelEdit();

	public void CommitEdit();

	public Task EditPageLine();

	bool IsEditing { get; }

	string MediaId { get; set; }

	string PageLineText { get; }

	TimeSpan StartTime { get; }

	bool IsUntuned { get; }

	bool IsTuning {
		get; set;
	}

	/// <summary>
	/// Nullable, so a link may have no host to forward delete or tuning calls to.
	/// </summary>
	ILinkTuningHost? TuningHost {
		get; set;
	}

	void SetIsTuning(bool isTuning);
}
