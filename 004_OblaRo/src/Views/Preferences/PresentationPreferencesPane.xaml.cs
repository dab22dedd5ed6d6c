using Microsoft.Win32;
using System.Windows;
using System.Windows.Controls;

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
	}
}
