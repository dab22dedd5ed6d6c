/*
 * Code-behind for a Border-derived image whose visuals are defined in companion XAML.
 */
using System.Windows.Controls;

namespace OblaRo.Windows.Controls.Images;

public partial class Triangles : Border
{
	public Triangles()
	{
		// Loads the XAML markup; without this call the border renders empty.
		this.InitializeComponent();
	}
}
