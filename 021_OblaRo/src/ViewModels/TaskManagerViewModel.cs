/*
 * Shows a dialog listing pending work items and lets the user request cancellation of the selected
 * item or of all items. Work is an observable list kept in sync with the view. Changing
 * SelectedWork also raises HasSelectedWork. Confirming the dialog with Yes first opens a second
 * warning dialog, and only an explicit Yes there lets the Yes result stand.
 */
using OblaRo.Collections;
using OblaRo.Threading;

namespace OblaRo.ViewModels;

public partial interface ITaskManagerViewModel : IDialogViewModel { }

[ServiceRegistration(CreationPolicy.PerDependency, typeof(ITaskManagerViewModel))]
public class TaskManagerViewModel : DialogViewModelBase, ITaskManagerViewModel
{
	private string _message;
	private string _footerMessage;
	private IWork _selectedWork;

	public ObservableList<IWork> Work { get; } = new ObservableList<IWork>();

	public TaskManagerViewModel(IViewModelContext viewModelContext) : base(viewModelContext)
	{
		DisplayName = "Pending Tasks";
		SetViewSynchronizationEnabled(Work, true);
	}

	protected override async Task<bool> ValidateYesResult()
	{
		// The base validation's return value is discarded, so only the confirmation dialog decides
		// the outcome.
		await base.ValidateYesResult();

		var confirmDialog = NavigationService.CreateMessageDialog();

		var text =
			"If you close now, then some running tasks may not finish and recent changes may be lost." +
			Str.Nl2 +
			"Do you want to continue?";

		confirmDialog.Configure(MessageBox.WarningWithCancel(text, "Confirm", "Yes, Close Anyway", "No, Go Back"));

		// Any answer other than Yes, including Cancel or dismissing the dialog, rejects the Yes
		// result.
		if (await ((IDialogViewModel<DialogResult>)confirmDialog).ShowDialog() != DialogResult.Yes)
		{
			return false;
		}

		return true;
	}

	public void StopAllWork()
	{
		// Cancellation is only requested here; items are not removed from Work by this method.
		foreach (var work in Work.ReadOnly)
		{
			work.TryCancel();
		}
	}

	public void StopSelectedWork()
	{
		SelectedWork?.TryCancel();
	}

	public IWork SelectedWork
	{
		get => _selectedWork;
		set
		{
			// When SetProperty reports that nothing changed, the HasSelectedWork and SelectedWork
			// notifications are both skipped.
			if (!Notifier.SetProperty(ref _selectedWork, value, out var oldSelectedWork))
			{
				return;
			}

			// trigger HasSelectedWork property notification
			OnPropertyChanged(nameof(HasSelectedWork));

			OnPropertyChanged(nameof(SelectedWork));
		}
	}

	public bool HasSelectedWork => SelectedWork != null;

	public string Message
	{
		get => _message;
		set => Notifier.SetProperty(ref _message, value);
	}

	public string FooterMessage
	{
		get => _footerMessage;
		set => Notifier.SetProperty(ref _footerMessage, value);
	}
}
