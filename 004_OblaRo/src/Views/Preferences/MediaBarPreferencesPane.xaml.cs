/*
 * Code-behind whose two default buttons call the media-bar preferences view model taken from the
 * DataContext. If that model is missing, a click does nothing. Each returned result goes to
 * HandleFaulted under LogAspect.View.
 */
using System.Windows;
using System.Windows.Controls;
using OblaRo.Extensions;
using OblaRo.Logging;
using OblaRo.ViewModels.Preferences;

namespace OblaRo.Views.Preferences
{
	/// <summary>
	/// Interaction logic for MediaBarPreferencesPane.xaml
	/// </summary>
	public partial class MediaBarPreferencesPane : UserControl
    {
		public MediaBarPreferencesPane()
		{
			// Loads the media bar's navigation, search-result and notebook options.
			InitializeComponent();
		}

		/// <summary>
		/// Evaluated on each click, so it follows DataContext changes.
		/// </summary>
		private MediaBarPreferencesViewModel? Model => (DataContext as PreferencesViewModel)?.MediaBarModel as MediaBarPreferencesViewModel;

		private void HandleNavigationAndSearchDefaultClick(object sender, RoutedEventArgs e) => Model?.HandleNavigationAndSearchDefaultClick().HandleFaulted(LogAspect.View);

		private void HandleNotebooksDefaultClick(object sender, RoutedEventArgs e) => Model?.HandleNotebooksDefaultClick().HandleFaulted(LogAspect.View);
	}
}
