using OblaRo.ViewModels.MediaTrees;

namespace OblaRo.Views.MediaTrees;

/// <summary>
/// Interaction logic for TimelineScriptsSidebarView.xaml
/// </summary>
[ServiceRegistration(CreationPolicy.Isolated), DockablePresentation(Position = DockPosition.Before, DesiredPaneWidth = 200)]
public partial class TimelineScriptsSidebarView : DockableViewBase<ITimelineScriptsSidebarViewModel>
{
    #region Initializers

    /// <summary>
    /// Initializes a new instance of the <see cref="TimelineScriptsSidebarView"/>.
    /// </summary>
    public TimelineScriptsSidebarView()
    {
        // Docked before the main content, asking for a pane about 200 wide.
        InitializeComponent();
    }

    #endregion
}
