/*
 * Colour editor code-behind. It copies the list's selection into the view model's
 * SelectedCustomColors whenever the selection changes, keeping only IColorViewModel items. It also
 * sends the Add and Remove clicks to the concrete EditColorViewModel.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using OblaRo.ViewModels;

namespace OblaRo.Views;

[ServiceRegistration(CreationPolicy.NonShared)]
public partial class EditColorView
{
	public EditColorView()
	{
		InitializeComponent();
	}

	/// <summary>
	/// Null when another view model type is attached, and then every handler here does nothing.
	/// </summary>
	private EditColorViewModel? Model => ViewModel as EditColorViewModel;

	/// <summary>Remove acts on the colours selected in the list.</summary>
	private void HandleCustomColorsSelectionChanged(object sender, SelectionChangedEventArgs e)
		=> Model?.SelectedCustomColors.SetItems(CustomColorList.SelectedItems.OfType<IColorViewModel>().ToList());

	private void HandleAddToCustomColorsClick(object sender, RoutedEventArgs e) => Model?.AddSelectedToCustomColors();

	private void HandleRemoveCustomColorsClick(object sender, RoutedEventArgs e) => Model?.RemoveSelectedCustomColors();
}
