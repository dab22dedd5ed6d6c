using System.Windows;
using System.Windows.Controls;

using OblaRo;
using OblaRo.ViewModels.MediaTrees;

namespace OblaRo.Views.MediaTrees
{
	/// <summary>
	/// Interaction logic for MediaSummaryView.xaml
	/// </summary>
	[ServiceRegistration]
	public partial class MediaSummaryView 
    :ViewBase<IMediaSummaryViewModel>
  {
    //MARK: - Construction

    public MediaSummaryView()
    	:base()
		{
			// Builds the summary's content from its XAML markup. Without this call the view shows
			// nothing.
			this.InitializeComponent();
		}

		private void HandleClearClick(object sender, RoutedEventArgs e) => this.ViewModel?.Clear();
	} // class MediaSummaryView
} // namespace OblaRo.Views.MediaTrees
