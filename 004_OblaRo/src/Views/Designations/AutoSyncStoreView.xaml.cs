/*
 * Code-behind for the store panel of automatic sync: each click handler in the XAML forwards to a
 * method on AutoSyncStoreViewModel, reached through the Model property. Handlers that only change
 * what is shown call the view model directly. The others pass the call's result to HandleFaulted,
 * tagged with LogAspect.View, and return without waiting. When the bound view model is not an
 * AutoSyncStoreViewModel, every handler does nothing.
 */
using OblaRo.Extensions;
using OblaRo.Logging;
using OblaRo.ViewModels.Designations;
using System.Windows;

namespace OblaRo.Views.Designations;

/// <summary>
/// Interaction logic for AutoSyncStoreView.xaml.
/// </summary>
[ServiceRegistration]
public partial class AutoSyncStoreView : AutoSyncStoreViewBase
{
    /// <summary>
    /// Initializes a new instance of the <see cref="AutoSyncStoreView"/> class.
    /// </summary>
    public AutoSyncStoreView()
        => InitializeComponent();

    /// <summary>
    /// Casts the bound view model to the concrete type because the handlers call members reached
    /// only through it; yields null for any other implementation of IAutoSyncStoreViewModel or when
    /// no view model is bound.
    /// </summary>
    private AutoSyncStoreViewModel? Model => ViewModel as AutoSyncStoreViewModel;

    private void HandleShowPricingClick(object sender, RoutedEventArgs e) => Model?.ShowPricing();

    private void HandleHidePricingClick(object sender, RoutedEventArgs e) => Model?.HidePricing();

    /// <summary>
    /// The null-conditional operator short-circuits the whole chain, so HandleFaulted is not
    /// reached when Model is null.
    /// </summary>
    private void HandleRefreshPricingClick(object sender, RoutedEventArgs e) => Model?.RefreshPricing().HandleFaulted(LogAspect.View);

    private void HandleShowAddToWalletClick(object sender, RoutedEventArgs e) => Model?.ShowAddToWallet();

    private void HandleShowOnDemandClick(object sender, RoutedEventArgs e) => Model?.ShowOnDemandActivation();

    private void HandleShowCreditsClick(object sender, RoutedEventArgs e) => Model?.ShowCreditsActivation();

    private void HandleShowEntitlementClick(object sender, RoutedEventArgs e) => Model?.ShowEntitlementActivation();

    /// <summary>
    /// Credit and entitlement activation both go through HandleFaulted, unlike the Show handlers
    /// above, which are called without it.
    /// </summary>
    private void HandleActivateUsingCreditsClick(object sender, RoutedEventArgs e) => Model?.ActivateProSyncUsingCredits().HandleFaulted(LogAspect.View);

    private void HandleActivateUsingEntitlementClick(object sender, RoutedEventArgs e) => Model?.ActivateProSyncUsingEntitlement().HandleFaulted(LogAspect.View);

    private void HandleBeginOnDemandCheckoutClick(object sender, RoutedEventArgs e) => Model?.BeginOnDemandCheckout().HandleFaulted(LogAspect.View);

    private void HandleOpenOnDemandCheckoutClick(object sender, RoutedEventArgs e) => Model?.OpenOnDemandCheckoutInBrowser().HandleFaulted(LogAspect.View);

    private void HandleCancelOnDemandCheckoutClick(object sender, RoutedEventArgs e) => Model?.CancelOnDemandCheckout().HandleFaulted(LogAspect.View);

    private void HandleUseActiveLicenseWalletClick(object sender, RoutedEventArgs e) => Model?.UseWalletFromActiveLicense().HandleFaulted(LogAspect.View);

    private void HandleUseAnotherLicenseWalletClick(object sender, RoutedEventArgs e) => Model?.UseWalletFromAnotherLicense().HandleFaulted(LogAspect.View);
}

/// <summary>
/// Defines base class for all <see cref="AutoSyncStoreView"/> types.
/// </summary>
public abstract class AutoSyncStoreViewBase : ViewBase<IAutoSyncStoreViewModel>
{
    /// <summary>
    /// Initializes a new instance of the <see cref="AutoSyncStoreViewBase"/> class.
    /// </summary>
    protected AutoSyncStoreViewBase()
    {
    }
}
