/*
 * Code-behind for the transcripts preferences pane, where each reset or default button forwards to
 * the designations view model found on the preferences DataContext, or to the shared color
 * chooser. Model calls that return tasks go to HandleFaulted with the View log aspect rather than
 * being awaited. If the DataContext or its DesignationsModel is not of the expected type, every
 * handler quietly does nothing.
 */
using System.Windows;
using System.Windows.Controls;
using OblaRo.Extensions;
using OblaRo.Logging;
using OblaRo.ViewModels.Preferences;

namespace OblaRo.Views.Preferences
{
	/// <summary>
	/// Interaction logic for TranscriptsPreferencesPane.xaml
	/// </summary>
	public partial class TranscriptsPreferencesPane : UserControl
	{
		public TranscriptsPreferencesPane()
		{
			this.InitializeComponent();
		}

		/// <summary>
		/// Transcript settings are read from DesignationsModel, not from a transcripts-specific
		/// model, and this is looked up anew on each click.
		/// </summary>
		private DesignationsPreferencesViewModel? Model => (DataContext as PreferencesViewModel)?.DesignationsModel as DesignationsPreferencesViewModel;

		/// <summary>
		/// Line spacing is reset by a direct call, with no task handed to HandleFaulted.
		/// </summary>
		private void HandleTranscriptTextLineSpacingDefaultClick(object sender, RoutedEventArgs e) => Model?.ResetTranscriptTextLineSpacing();

		private void HandleTranscriptTextNormalColorsDefaultClick(object sender, RoutedEventArgs e) => Model?.ResetTranscriptTextNormalColors().HandleFaulted(LogAspect.View);

		private void HandlePublishedTextDefaultClick(object sender, RoutedEventArgs e) => Model?.HandlePublishedTextDefaultClick().HandleFaulted(LogAspect.View);

		private void HandlePublishedTextLayoutDefaultClick(object sender, RoutedEventArgs e) => Model?.HandlePublishedTextLayoutDefaultClick().HandleFaulted(LogAspect.View);

		private void HandleTranscriptTextPublishedAsTextOnlyDefaultClick(object sender, RoutedEventArgs e) => Model?.HandleTranscriptTextPublishedAsTextOnlyDefaultClick().HandleFaulted(LogAspect.View);

		private void HandlePauseIndicatorDefaultClick(object sender, RoutedEventArgs e) => Model?.HandlePauseIndicatorDefaultClick().HandleFaulted(LogAspect.View);

		private void HandleUnsynchedTextOpacityDefaultClick(object sender, RoutedEventArgs e) => Model?.ResetUnsynchedTextOpacity().HandleFaulted(LogAspect.View);

		private void HandleTranscriptViewerPaneDefaultClick(object sender, RoutedEventArgs e) => Model?.HandleTranscriptViewerPaneDefaultClick().HandleFaulted(LogAspect.View);

		private void HandleTranscriptViewerSectionDefaultClick(object sender, RoutedEventArgs e) => Model?.HandleTranscriptViewerSectionDefaultClick().HandleFaulted(LogAspect.View);

		/// <summary>
		/// The sender is the clicked color button, so this one handler serves all of them.
		/// </summary>
		private void HandleColorClick(object sender, RoutedEventArgs e) => PreferencesColorButton.ChooseColor(sender).HandleFaulted(LogAspect.View);
	}
}
