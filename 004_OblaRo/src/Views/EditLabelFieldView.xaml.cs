/*
 * Label field editor code-behind that passes the content chosen in ContentToAdd to the view model
 * when Add is clicked.
 */
using System.Windows;
using OblaRo.Models;
using OblaRo.ViewModels;

namespace OblaRo.Views;

[ServiceRegistration(CreationPolicy.NonShared)]
public partial class EditLabelFieldView
{
	public EditLabelFieldView()
	{
		InitializeComponent();
	}

	private EditLabelFieldViewModel? Model => ViewModel as EditLabelFieldViewModel;

	private void HandleContentAddClick(object sender, RoutedEventArgs e)
	{
		// With no selection or a non-LabelContent item, the click does nothing.
		if (ContentToAdd.SelectedItem is LabelContent content)
			Model?.HandleContentAdd(content);
	}
}
