using System.Windows.Controls;

namespace OblaRo.Views.Presentation;

/// <summary>The viewer's and the presentation display's tool buttons; each starts its command on the pane it shows in.</summary>
public partial class PresentationToolsToolbar : ToolBar
{
    public PresentationToolsToolbar()
    {
        InitializeComponent();
    }
}
