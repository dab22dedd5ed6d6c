using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using OblaRo.ViewModels;

namespace OblaRo.Views;

/// <summary>
/// The file browser pane (Add Files): the folder tree beside the files of the selected folder;
/// the selected files and folders are registered in the case.
/// </summary>
[ServiceRegistration]
[DockablePresentation(Position = DockPosition.Left, DesiredPaneWidth = 500)]
public partial class FileBrowserView
{
    public FileBrowserView()
    {
        InitializeComponent();
    }

    private FileBrowserViewModel? Browser => ViewModel as FileBrowserViewModel;

    private void HandlePathUpClick(object sender, RoutedEventArgs e) => Browser?.HandlePathUpClick();

    private void HandleRefreshClick(object sender, RoutedEventArgs e) => Browser?.HandleRefreshClick();

    private void HandleAddClick(object sender, RoutedEventArgs e) => Browser?.AddSelectedPaths();

    private void HandleFileListMouseDoubleClick(object sender, MouseButtonEventArgs e) => Browser?.HandleFileListMouseDoubleClick();

    private void HandleFileListSelectionChanged(object sender, SelectionChangedEventArgs e)
        => Browser?.SelectedFileNodes.SetItems(FileList.SelectedItems.OfType<IFilesystemItemViewModel>().ToList());
}
