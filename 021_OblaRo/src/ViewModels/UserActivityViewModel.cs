/*
 * Holds one user's recorded operation on a record source and when it happened. Select counts as
 * viewing and read-only, and any other operation counts as a write.
 */
using OblaRo.Models;

namespace OblaRo.ViewModels;

public class UserActivityViewModel : ViewModelBase
{
	public UserActivityViewModel(User user, RecordSourceOperation op, DateTime time, IViewModelContext context) : base(context)
	{
		User = user;
		Operation = op;
		Time = time;
		ActivityCaption = op == RecordSourceOperation.Select ? "viewing" : "made changes";
	}

	public void RaiseFriendlyTimePropertyChanged()
	{
		OnPropertyChanged(nameof(FriendlyTime));
	}

	public User User { get; }
	public RecordSourceOperation Operation { get; }
	public DateTime Time { get; }
	/// <summary>
	/// Computed against DateTime.Now on every read, so a time five minutes old reads as "5 minutes
	/// ago"; RaiseFriendlyTimePropertyChanged must be called to refresh it.
	/// </summary>
	public string FriendlyTime => Humanizer.DateHumanizeExtensions.Humanize(Time, false, DateTime.Now);
	public bool IsReadOnly => Operation == RecordSourceOperation.Select;
	public bool IsWrite => !IsReadOnly;
	public string ActivityCaption { get; }
}
