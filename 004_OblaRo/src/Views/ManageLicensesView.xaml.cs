/*
 * Code-behind for the license activation dialog: its Deactivate, Refresh and Portal buttons call
 * the concrete ManageLicensesViewModel, whose returned tasks are not awaited but have their faults
 * logged under the view aspect.
 */
using System.Windows;
using OblaRo.Extensions;
using OblaRo.Logging;
using OblaRo.ViewModels;

namespace OblaRo.Views;

/// <summary>
/// The dialog listing the license's activations, each of which can be deactivated.
/// </summary>
[ServiceRegistration]
public partial class ManageLicensesView : ManageLicensesViewBase
{
    public ManageLicensesView()
    {
        InitializeComponent();
    }

    private ManageLicensesViewModel? Model => ViewModel as ManageLicensesViewModel;

    private void HandleDeactivateClick(object sender, RoutedEventArgs e)
    {
        // With no selection, or a view model of another type, the click does nothing; the matched
        // license is the one passed on.
        if (Model?.SelectedLicense is { } license)
        {
            Model.DeactivateLicense(license).HandleFaulted(LogAspect.View);
        }
    }

    private void HandleRefreshClick(object sender, RoutedEventArgs e) => Model?.RefreshActivations().HandleFaulted(LogAspect.View);

    private void HandlePortalClick(object sender, RoutedEventArgs e) => Model?.OpenLicensePortal().HandleFaulted(LogAspect.View);
}

public abstract class ManageLicensesViewBase : DialogViewBase<IManageLicensesViewModel>
{
    protected ManageLicensesViewBase() { }
}
