using System.Windows.Controls;

namespace OblaRo.Views.Preferences
{
	/// <summary>
	/// Interaction logic for OnlineFeaturesPreferencesPane.xaml
	/// </summary>
	public partial class OnlineFeaturesPreferencesPane : UserControl
	{
		public OnlineFeaturesPreferencesPane()
		{
			// Loads the release-track and online-help, feedback and error-report options; no
			// code-behind logic.
			InitializeComponent();
		}
	}
}
