using System.Windows;
using OblaRo.Extensions;
using OblaRo.Logging;
using OblaRo.ViewModels.Designations;

namespace OblaRo.Views.Designations;

/// <summary>
/// Interaction logic for AutoSyncCreditLicenseView.xaml.
/// </summary>
[ServiceRegistration]
public partial class AutoSyncCreditLicenseView : AutoSyncCreditLicenseViewBase
{
    /// <summary>
    /// Initializes a new instance of the <see cref="AutoSyncCreditLicenseView"/> class.
    /// </summary>
    public AutoSyncCreditLicenseView()
        => InitializeComponent();

    private void HandleUseActiveLicenseKeyClick(object sender, RoutedEventArgs e)
        => (ViewModel as AutoSyncCreditLicenseViewModel)?.UseActiveLicenseKey().HandleFaulted(LogAspect.View);
}

/// <summary>
/// Defines base class for all <see cref="AutoSyncCreditLicenseView"/> types.
/// </summary>
public abstract class AutoSyncCreditLicenseViewBase : DialogViewBase<IAutoSyncCreditLicenseViewModel>
{
    /// <summary>
    /// Initializes a new instance of the <see cref="AutoSyncCreditLicenseViewBase"/> class.
    /// </summary>
    protected AutoSyncCreditLicenseViewBase()
    {
    }
}
