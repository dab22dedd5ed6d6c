using System.Windows.Controls;

namespace OblaRo.Views.MediaTrees;

/// <summary>
/// Interaction logic for SortContextualMenu.xaml
/// </summary>
[ServiceRegistration(CreationPolicy.Isolated)]
public partial class SortContextualMenu : ContextMenu
{
    /// <summary>
    /// The sort options and their bindings are declared in SortContextualMenu.xaml.
    /// </summary>
    public SortContextualMenu()
    {
        InitializeComponent();
    }
}
