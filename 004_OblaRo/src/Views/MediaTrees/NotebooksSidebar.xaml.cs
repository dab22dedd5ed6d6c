using OblaRo.ViewModels.MediaTrees;

namespace OblaRo.Views.MediaTrees;

/// <summary>
/// Interaction logic for NotebooksSidebarView.xaml
/// </summary>
[ServiceRegistration(CreationPolicy.Isolated), DockablePresentation(Position = DockPosition.Before, DesiredPaneWidth = 200)]
public partial class NotebooksSidebarView : DockableViewBase<INotebooksSidebarViewModel>
{
    #region Initializers

    /// <summary>
    /// Initializes a new instance of the <see cref="NotebooksSidebarView"/>.
    /// </summary>
    public NotebooksSidebarView()
    {
        // Docked before the main content, asking for a pane about 200 wide.
        InitializeComponent();
    }

    #endregion
}
