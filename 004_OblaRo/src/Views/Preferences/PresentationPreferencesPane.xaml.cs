/*
 * Code-behind for the presentation preferences pane, where each button handler hands its work to
 * the presentation view model taken from the DataContext, or to the shared color chooser. Handlers
 * whose model call returns a task pass that task to HandleFaulted with the View log aspect instead
 * of awaiting it, so the click returns at once. The two gap reset handlers call their model method
 * directly.
 */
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
		public PresentationPreferencesPane()
		{
			this.InitializeComponent();
		}

		/// <summary>
		/// Resolved again on every click; null when the DataContext is not a PreferencesViewModel
		/// or its PresentationModel is of another type, and then every handler here does nothing.
		/// </summary>
		private PresentationPreferencesViewModel? Model => (DataContext as PreferencesViewModel)?.PresentationModel as PresentationPreferencesViewModel;

		/// <summary>
		/// The browse task is started and handed to HandleFaulted without being awaited, so the
		/// dialog work continues after the handler returns.
		/// </summary>
		private void HandleBrowseForBackgroundImageClick(object sender, RoutedEventArgs e) => Model?.BrowseForBackgroundImage().HandleFaulted(LogAspect.View);

		private void HandleRemoveBackgroundImageClick(object sender, RoutedEventArgs e) => Model?.RemoveBackgroundImage();

		private void HandlePresentationDefaultClick(object sender, RoutedEventArgs e) => Model?.HandlePresentationDefaultClick().HandleFaulted(LogAspect.View);

		private void HandlePlaybackModeDefaultClick(object sender, RoutedEventArgs e) => Model?.HandlePlaybackModeDefaultClick().HandleFaulted(LogAspect.View);

		private void HandleBackgroundDefaultClick(object sender, RoutedEventArgs e) => Model?.HandleBackgroundDefaultClick().HandleFaulted(LogAspect.View);

		private void HandleMediaLayoutDefaultClick(object sender, RoutedEventArgs e) => Model?.HandleMediaLayoutDefaultClick().HandleFaulted(LogAspect.View);

		private void HandleToolbarDefaultClick(object sender, RoutedEventArgs e) => Model?.HandleToolbarDefaultClick().HandleFaulted(LogAspect.View);

		private void HandleStatusBarDefaultClick(object sender, RoutedEventArgs e) => Model?.HandleStatusBarDefaultClick().HandleFaulted(LogAspect.View);

		private void HandleNudgeDegreesDefaultClick(object sender, RoutedEventArgs e) => Model?.HandleNudgeDegreesDefaultClick().HandleFaulted(LogAspect.View);

		private void HandleAnnotationsDefaultClick(object sender, RoutedEventArgs e) => Model?.HandleAnnotationsDefaultClick().HandleFaulted(LogAspect.View);

		/// <summary>
		/// Called directly, with no HandleFaulted, unlike most of the default buttons above.
		/// </summary>
		private void HandleSplitScreenGapDefaultClick(object sender, RoutedEventArgs e) => Model?.HandleSplitScreenGapDefaultClick();

		private void HandleScrollingPageGapDefaultClick(object sender, RoutedEventArgs e) => Model?.HandleScrollingPageGapDefaultClick();

		/// <summary>
		/// The clicked button is passed as sender, so one handler serves every color button in the
		/// pane.
		/// </summary>
		private void HandleColorClick(object sender, RoutedEventArgs e) => PreferencesColorButton.ChooseColor(sender).HandleFaulted(LogAspect.View);
	}
}
