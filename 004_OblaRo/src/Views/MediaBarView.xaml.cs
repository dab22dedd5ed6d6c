namespace OblaRo.Views;

/// <summary>
/// The media bar pane (View, Media Bar): the case's media in one tab per kind.
/// </summary>
[ServiceRegistration]
[DockablePresentation(Position = DockPosition.Left, DesiredPaneWidth = 300)]
public partial class MediaBarView
{
    public MediaBarView()
    {
        InitializeComponent();
    }
}
