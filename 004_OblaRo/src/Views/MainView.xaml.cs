using System.Windows;
using OblaRo.ViewModels;

namespace OblaRo.Views;

/// <summary>
/// The main window: the menu, the command, workflow and workspace toolbars, the dock host and the
/// status bar, each bound to the part of <see cref="IMainViewModel"/> that serves it.
/// </summary>
[ServiceRegistration]
public partial class MainView : WindowViewBase<IMainViewModel>
{
    public MainView()
    {
        InitializeComponent();
    }

    private void HandleShowWorkspaceRibbonClick(object sender, RoutedEventArgs e) => (ViewModel as MainViewModel)?.ShowWorkspaceRibbon();

    private void HandleHideWorkspaceRibbonClick(object sender, RoutedEventArgs e) => (ViewModel as MainViewModel)?.HideWorkspaceRibbon();
}
