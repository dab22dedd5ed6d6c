using System.Windows;
using OblaRo.Extensions;
using OblaRo.Logging;
using OblaRo.ViewModels.MediaTrees;

namespace OblaRo.Views.MediaTrees;

[ServiceRegistration(CreationPolicy.Isolated)]
public partial class TimelineScriptsTabView : TabItemViewBase<ITimelineScriptsTabViewModel>
{
    #region Initializers

    /// <summary>
    /// Timeline scripts tab. Its content comes from the XAML and the base class.
    /// </summary>
    public TimelineScriptsTabView()
    {
        InitializeComponent();
    }
    #endregion

    /// <summary>Each item of the Show in sidebar menu carries its option; a click on one bubbles here.</summary>
    private void HandleShowInSidebarClick(object sender, RoutedEventArgs e)
    {
        if (e.OriginalSource is FrameworkElement { Tag: MediaSidebarOptions option } && DataContext is TimelineScriptsTabViewModel model)
            model.ShowInSidebar(option).HandleFaulted(LogAspect.View);
    }
}
