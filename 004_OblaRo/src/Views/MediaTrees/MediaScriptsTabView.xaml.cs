using System.Windows;
using System.Windows.Controls;

using Infragistics.Windows;
using Infragistics.Windows.DockManager;
using ICSharpCode.AvalonEdit;
using ICSharpCode.AvalonEdit.Highlighting;

using OblaRo;
using OblaRo.Extensions;
using OblaRo.Logging;
using OblaRo.ViewModels.MediaTrees;

namespace OblaRo.Views.MediaTrees
{
  /// <summary>
  /// Interaction logic for MediaScriptsTabView
  /// </summary>
  [ServiceRegistration]
  public partial class MediaScriptsTabView : TabItemViewBase<IMediaScriptsTabViewModel>
  {
    // MARK: - Construction

    public MediaScriptsTabView()
      :base()
    {
      // Builds the tab's content from its XAML markup. Skipping this call leaves the view empty
      // and its named elements null.
      this.InitializeComponent();
    }

    /// <summary>Each item of the Show in sidebar menu carries its option; a click on one bubbles here.</summary>
    private void HandleShowInSidebarClick(object sender, RoutedEventArgs e)
    {
      if (e.OriginalSource is FrameworkElement { Tag: MediaSidebarOptions option } && DataContext is MediaScriptsTabViewModel model)
        model.ShowInSidebar(option).HandleFaulted(LogAspect.View);
    }
  } // class MediaScriptsTabView
} // namespace OblaRo.Views.MediaTrees
