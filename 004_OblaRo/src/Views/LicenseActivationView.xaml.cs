/*
 * Forwards the buttons of the license activation dialog to the concrete view model; commands that
 * return a task are handed to HandleFaulted with the view log aspect instead of being awaited.
 */
using System.Windows;
using OblaRo.Extensions;
using OblaRo.Logging;
using OblaRo.ViewModels;

namespace OblaRo.Views;

/// <summary>
/// The license activation dialog; its buttons call the methods of <see cref="LicenseActivationViewModel"/>.
/// </summary>
[ServiceRegistration]
public partial class LicenseActivationView : LicenseActivationViewBase
{
    public LicenseActivationView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Null when the attached view model is another implementation of the interface, and every
    /// button then does nothing.
    /// </summary>
    private LicenseActivationViewModel? Model => ViewModel as LicenseActivationViewModel;

    private void HandleBrowseClick(object sender, RoutedEventArgs e) => Model?.BrowseToFile().HandleFaulted(LogAspect.View);

    private void HandleActivateClick(object sender, RoutedEventArgs e) => Model?.ActivateLicense().HandleFaulted(LogAspect.View);

    private void HandleEmergencyClick(object sender, RoutedEventArgs e) => Model?.ActivateEmergencyLicense().HandleFaulted(LogAspect.View);

    private void HandleManageClick(object sender, RoutedEventArgs e) => Model?.ManageLicenses().HandleFaulted(LogAspect.View);

    private void HandleProxyClick(object sender, RoutedEventArgs e) => Model?.ShowProxySettings().HandleFaulted(LogAspect.View);

    private void HandleDetailsClick(object sender, RoutedEventArgs e) => Model?.ShowStatusDetails();
}

/// <summary>
/// Closed base type that the XAML root names.
/// </summary>
public abstract class LicenseActivationViewBase : DialogViewBase<ILicenseActivationViewModel>
{
    /// <summary>
    /// Protected and empty, so only derived views such as LicenseActivationView can create it.
    /// </summary>
    protected LicenseActivationViewBase() { }
}
