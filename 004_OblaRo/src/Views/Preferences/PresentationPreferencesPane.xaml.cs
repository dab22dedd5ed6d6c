using Microsoft.Win32;
using System.Windows;
using System.Windows.Controls;
using OblaRo.Extensions;
using OblaRo.Logging;
using OblaRo.ViewModels.Preferences;

namespace OblaRo.Views.Preferences
{
	/// <summary>
	/// Interaction logic for PresentationPreferencesPane.xaml
	/// </summary>
	public partial class PresentationPreferencesPane : UserControl
	{
		/// <summary>
		/// InitializeComponent loads the XAML markup; named elements in the pane exist only after
		/// it runs.
		/// </summary>
		public PresentationPreferencesPane()
		{
			this.InitializeComponent();
		}

		private PresentationPreferencesViewModel? Model => (DataContext as PreferencesViewModel)?.PresentationModel as PresentationPreferencesViewModel;

		private void HandleBrowseForBackgroundImageClick(object sender, RoutedEventArgs e) => Model?.BrowseForBackgroundImage().HandleFaulted(LogAspect.View);

		private void HandleRemoveBackgroundImageClick(object sender, RoutedEventArgs e) => Model?.RemoveBackgroundImage();

		private void HandleColorClick(object sender, RoutedEventArgs e) => PreferencesColorButton.ChooseColor(sender).HandleFaulted(LogAspect.View);
	}
}
