using System.Windows;
using OblaRo.Extensions;
using OblaRo.Logging;
using OblaRo.ViewModels.Reporting;

namespace OblaRo.Views.Reporting;

/// <summary>
/// Interaction logic for DesignationsReportView.xaml.
/// </summary>
[ServiceRegistration]
public partial class DesignationsReportView : DesignationsReportViewBase
{
    /// <summary>
    /// Initializes a new instance of the <see cref="DesignationsReportView"/> class.
    /// </summary>
    public DesignationsReportView()
        => InitializeComponent();

    private void HandleBrowseClick(object sender, RoutedEventArgs e)
        => (ViewModel as DesignationsReportViewModel)?.BrowseForFolder().HandleFaulted(LogAspect.View);
}

/// <summary>
/// Defines base class for all <see cref="DesignationsReportView"/> types.
/// </summary>
public abstract class DesignationsReportViewBase : DialogViewBase<IDesignationsReportViewModel>
{
    /// <summary>
    /// Initializes a new instance of the <see cref="DesignationsReportViewBase"/> class.
    /// </summary>
    protected DesignationsReportViewBase()
    {
    }
}
