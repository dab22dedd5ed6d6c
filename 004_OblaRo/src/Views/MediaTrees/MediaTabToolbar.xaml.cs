using System.Windows;
using System.Windows.Controls;

namespace OblaRo.Views.MediaTrees
{
	/// <summary>
	/// Interaction logic for MediaTabToolbar.xaml
	/// </summary>
	public partial class MediaTabToolbar 
    : ItemsControl
	{
    //MARK: - Construction

    public MediaTabToolbar()
    	:base()
		{
			// Loads the toolbar's markup from XAML. Without this call none of that markup applies.
			this.InitializeComponent();
		}
	} // class MediaTabToolbar
} // namespace OblaRo.Views.MediaTrees
