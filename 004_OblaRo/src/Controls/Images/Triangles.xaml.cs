using System.Windows;
using System.Windows.Controls;

namespace OblaRo.Controls.Images;

/// <summary>
/// Interaction logic for Triangles.xaml
/// </summary>
public partial class Triangles: Border
{
	public Triangles()
	{
		// Loads Triangles.xaml; named shapes such as polygon7 stay null until this runs.
		this.InitializeComponent();
	}
}
