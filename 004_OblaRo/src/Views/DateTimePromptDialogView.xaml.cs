/*
 * Loads the date-time prompt dialog and selects all of the value field's text 100 ms after the
 * field gains focus.
 */
using OblaRo.ViewModels;

using System.Threading.Tasks;
using System.Windows;

namespace OblaRo.Views;

[ServiceRegistration(CreationPolicy.NonShared)]
public partial class DateTimePromptDialogView
{
	public DateTimePromptDialogView()
	{
		InitializeComponent();
	}

	private async void ValueField_GotFocus(object sender, RoutedEventArgs e)
	{
		await Task.Delay(100);
		ValueField.SelectAll();
	}
}
