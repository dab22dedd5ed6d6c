using System.Windows;
using System.Windows.Controls;

namespace OblaRo.Views.Preferences
{
	/// <summary>
	/// Interaction logic for TranscriptsPreferencesPane.xaml
	/// </summary>
	public partial class TranscriptsPreferencesPane : UserControl
	{
		public TranscriptsPreferencesPane()
		{
			// Named elements from the XAML exist only after InitializeComponent runs.
			this.InitializeComponent();
		}
	}
}
