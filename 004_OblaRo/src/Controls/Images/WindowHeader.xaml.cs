using System.Windows;
using System.Windows.Controls;

namespace OblaRo.Controls.Images;

/// <summary>
/// Interaction logic for WindowHeader.xaml
/// </summary>
public partial class WindowHeader: Border
{
	public WindowHeader()
	{
		// Loads WindowHeader.xaml; named shapes such as path14 stay null until this runs.
		this.InitializeComponent();
	}
}
