using System.Windows.Controls;

namespace OblaRo.Views.Preferences
{
	/// <summary>
	/// Interaction logic for PlaybackPreferencesPane.xaml
	/// </summary>
	public partial class PlaybackPreferencesPane : UserControl
    {
		public PlaybackPreferencesPane()
		{
			// Loads the cue-step, script auto-advance and scrub-preview options; no code-behind
			// logic.
			InitializeComponent();
        }
	}
}
