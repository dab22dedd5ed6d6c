using System.Windows;
using System.Windows.Controls;
using OblaRo.Extensions;
using OblaRo.Logging;
using OblaRo.ViewModels.Designations;

namespace OblaRo.Views.Designations;

/// <summary>
/// The add ProSync credits view for WPF.
/// </summary>
public partial class ProSyncAddCreditsView : UserControl
{
    /// <summary>
    /// Initializes a new instance of the <see cref="ProSyncAddCreditsView"/> class.
    /// </summary>
    public ProSyncAddCreditsView()
    {
        // InitializeComponent loads the compiled XAML and must run before any named element of
        // this view is touched.
        this.InitializeComponent();
    }

    private AutoSyncStoreViewModel? Model => DataContext as AutoSyncStoreViewModel;

    private void HandleBeginCheckoutClick(object sender, RoutedEventArgs e) => Model?.BeginAddToWalletCheckout().HandleFaulted(LogAspect.View);

    private void HandleOpenCheckoutClick(object sender, RoutedEventArgs e) => Model?.OpenAddToWalletCheckoutInBrowser().HandleFaulted(LogAspect.View);

    private void HandleCancelCheckoutClick(object sender, RoutedEventArgs e) => Model?.CancelAddToWalletCheckout().HandleFaulted(LogAspect.View);
}
