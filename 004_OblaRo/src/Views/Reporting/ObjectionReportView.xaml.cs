using System.Windows;
using OblaRo.Extensions;
using OblaRo.Logging;
using OblaRo.Reporting;
using OblaRo.ViewModels.Reporting;

namespace OblaRo.Views.Reporting;

/// <summary>
/// Interaction logic for ObjectionReportView.xaml.
/// </summary>
[ServiceRegistration]
public partial class ObjectionReportView : ObjectionReportViewBase
{
    /// <summary>
    /// Initializes a new instance of the <see cref="ObjectionReportView"/> class.
    /// </summary>
    public ObjectionReportView()
        => InitializeComponent();

    private ObjectionReportViewModel? Model => ViewModel as ObjectionReportViewModel;

    /// <summary>
    /// Each add button's tag names the column type it adds.
    /// </summary>
    private void HandleAddColumnClick(object sender, RoutedEventArgs e)
        => Model?.AddColumn(Enum.Parse<ObjectionReportColumnType>((string)((FrameworkElement)sender).Tag)).HandleFaulted(LogAspect.View);

    private void HandleRemoveColumnClick(object sender, RoutedEventArgs e) => Model?.RemoveSelectedColumn();

    private void HandleMoveUpClick(object sender, RoutedEventArgs e) => Model?.MoveSelectedColumnUp();

    private void HandleMoveDownClick(object sender, RoutedEventArgs e) => Model?.MoveSelectedColumnDown();

    private void HandleBrowseFileClick(object sender, RoutedEventArgs e)
        => (Model?.SelectedColumn as ObjectionReportColumnViewModel)?.BrowseForFile().HandleFaulted(LogAspect.View);

    private void HandleBrowseFolderClick(object sender, RoutedEventArgs e) => Model?.BrowseForFolder().HandleFaulted(LogAspect.View);
}

/// <summary>
/// Defines base class for all <see cref="ObjectionReportView"/> types.
/// </summary>
public abstract class ObjectionReportViewBase : DialogViewBase<IObjectionReportViewModel>
{
    /// <summary>
    /// Initializes a new instance of the <see cref="ObjectionReportViewBase"/> class.
    /// </summary>
    protected ObjectionReportViewBase()
    {
    }
}
