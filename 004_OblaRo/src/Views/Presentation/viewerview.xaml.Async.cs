/*
 * Selects all text in the focused TextBox 100 ms after it gets focus, so typing replaces the old
 * entry.
 */
using System;
using System.Threading.Tasks;
using OblaRo.ViewModels;
using OblaRo.ViewModels.Presentation;

namespace OblaRo.Views.Presentation
{
	public partial class ViewerView
	{
		async void GoToText_GotFocus(object sender, System.Windows.RoutedEventArgs e)
		{
			// Awaiting lets this handler return first; the selection then resumes on the UI
			// thread.
			await Task.Delay(100);

			(sender as System.Windows.Controls.TextBox)?.SelectAll();
		}
	}
}
