using System.Windows;
using System.Windows.Controls;
using OblaRo.Extensions;
using OblaRo.Logging;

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

		private void HandleColorClick(object sender, RoutedEventArgs e) => PreferencesColorButton.ChooseColor(sender).HandleFaulted(LogAspect.View);
	}
}
