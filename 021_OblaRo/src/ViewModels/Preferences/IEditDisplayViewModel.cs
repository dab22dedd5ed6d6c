/*
 * Declares a dialog that edits a display and its name, with a reset for one display and an async
 * reset for all.
 */
namespace OblaRo.ViewModels.Preferences
{
	public interface IEditDisplayViewModel : IDialogViewModel
	{
		void ResetToDefault();
		Task ResetAllToDefault();
		IDisplay? Display { get; set; }
		string Name { get; set; }
	}
}
