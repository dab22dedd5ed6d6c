using System.Windows.Controls;

namespace OblaRo.Views.Preferences
{
	/// <summary>
	/// Interaction logic for MediaBarPreferencesPane.xaml
	/// </summary>
	public partial class MediaBarPreferencesPane : UserControl
    {
		public MediaBarPreferencesPane()
		{
			// Loads the media bar's navigation, search-result and notebook options; no code-behind
			// logic.
			InitializeComponent();
		}
	}
}
