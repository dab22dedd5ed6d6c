using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using OblaRo.Threading;

namespace OblaRo.ViewModels;

/// <summary>
/// A contract for a view model with a view that presents the user with a system alert message.
/// </summary>
public interface INotificationViewModel : IViewModel
{
	/// <summary>
	/// Marks the notification as read.
	/// </summary>
	void MarkAsRead();
	/// <summary>
	/// Cancels the notification's associated work, if any.
	/// </summary>
	void Cancel();

	/// <summary>
	/// Work the notification reports on; null when none is attached.
	/// </summary>
	IWork? Work { get; set; }

	bool IsRemoved { get; set; }
	bool IsRead { get; set; }
}
