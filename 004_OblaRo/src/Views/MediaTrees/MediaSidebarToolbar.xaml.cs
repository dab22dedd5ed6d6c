using System.Windows;
using System.Windows.Controls;

namespace OblaRo.Views.MediaTrees
{
	/// <summary>
	/// Interaction logic for MediaSidebarToolbar.xaml
	/// </summary>
	public partial class MediaSidebarToolbar : Grid
	{
    //MARK: - Construction

		public MediaSidebarToolbar()
		{
			// Loads the toolbar's children from XAML. Without this call the grid stays empty.
			this.InitializeComponent();
		}
	} // class MediaSidebarToolbar
} // namespace OblaRo.Views.MediaTrees
