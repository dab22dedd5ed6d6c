/*
 * Code-behind for the playback pane, whose default buttons each reach a different sub-model of
 * PreferencesViewModel: audiovisual for playback, designations for video playback, media bar for
 * scripts and presentation for the waveform. Each model is cast from the DataContext when clicked,
 * and a missing or differently typed one makes the click a no-op.
 */
using System.Windows;
using System.Windows.Controls;
using OblaRo.Extensions;
using OblaRo.Logging;
using OblaRo.ViewModels.Preferences;

namespace OblaRo.Views.Preferences
{
	/// <summary>
	/// Interaction logic for PlaybackPreferencesPane.xaml
	/// </summary>
	public partial class PlaybackPreferencesPane : UserControl
    {
		public PlaybackPreferencesPane()
		{
			// Loads the cue-step, script auto-advance and scrub-preview options.
			InitializeComponent();
        }

		private void HandlePlaybackDefaultClick(object sender, RoutedEventArgs e)
			=> ((DataContext as PreferencesViewModel)?.AudiovisualModel as AudiovisualPreferencesViewModel)?.HandlePlaybackDefaultClick().HandleFaulted(LogAspect.View);

		private void HandleDesignationVideoPlaybackDefaultClick(object sender, RoutedEventArgs e)
			=> ((DataContext as PreferencesViewModel)?.DesignationsModel as DesignationsPreferencesViewModel)?.HandleDesignationVideoPlaybackDefaultClick().HandleFaulted(LogAspect.View);

		private void HandleMediaScriptsDefaultClick(object sender, RoutedEventArgs e)
			=> ((DataContext as PreferencesViewModel)?.MediaBarModel as MediaBarPreferencesViewModel)?.HandleMediaScriptsDefaultClick().HandleFaulted(LogAspect.View);

		/// <summary>
		/// Waveform defaults are held by the presentation model, not the audiovisual one.
		/// </summary>
		private void HandleWaveformDefaultClick(object sender, RoutedEventArgs e)
			=> ((DataContext as PreferencesViewModel)?.PresentationModel as PresentationPreferencesViewModel)?.HandleWaveformDefaultClick().HandleFaulted(LogAspect.View);
	}
}
