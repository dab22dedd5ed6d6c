/*
 * Contract for a store view model that refreshes pricing and the wallet balance, keeps an
 * activation set and handles lists of activation requests in one of three ways. Requests can be
 * activated with credits or with an entitlement, and each of those calls returns a list of
 * results. They can also start an on-demand checkout, which returns no results. The loaded flags
 * sit beside the price and balance values, and ProSyncActivated lets listeners react to
 * activations.
 */
using OblaRo.Logging;
using OblaRo.Services;

namespace OblaRo.ViewModels.Designations
{
    public interface IAutoSyncStoreViewModel : IViewModel, ICanUndo
    {
        event EventHandler ProSyncActivated;

        Task Refresh();
        Task<bool> RefreshWalletBalance();

        void UpdateActivationSet();

        Task<IReadOnlyList<ProSyncActivationResult>> ActivateUsingCreditsFor(IReadOnlyList<ProSyncActivationRequest> requests);

        Task<IReadOnlyList<ProSyncActivationResult>> ActivateUsingEntitlementFor(IReadOnlyList<ProSyncActivationRequest> requests);

        Task BeginOnDemandCheckoutFor(IReadOnlyList<ProSyncActivationRequest> requests);
        

        string ReferenceCode { get; set; }
        decimal OnDemandPricePer { get; }
        bool HasLoadedPricing { get; }
        bool IsOnDemandPurchasePending { get; }
        decimal ProSyncHours { get; }
        decimal WalletBalance { get; }
        bool HasLoadedWalletBalance { get; }
        bool IsAddToWalletVisible { get; set; }
        int AddToWalletAmount { get; set; }
        bool CanAddToWallet { get; }
        bool HasActivationSet { get; }
    }
}
