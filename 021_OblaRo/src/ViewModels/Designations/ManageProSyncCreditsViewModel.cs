/*
 * Hosts the ProSync store view model in wallet-only mode. The constructor builds the store through
 * a factory that receives this object as its host. Each time the view appears, the store
 * refreshes. The host members report no deposition, zero segments and no activation requests.
 */
using CommunityToolkit.Mvvm.Input;
using OblaRo.Extensions;
using OblaRo.Logging;
using OblaRo.Models;
using OblaRo.Services;
using Humanizer;
using System.ComponentModel;

namespace OblaRo.ViewModels.Designations
{
    /// <summary>
    /// The wallet-only account page for buying OblaRo ProSync credits.
    /// </summary>
    [ServiceRegistration(CreationPolicy.PerDependency, new[] { typeof(IManageProSyncCreditsViewModel) })]
    public class ManageProSyncCreditsViewModel : DialogViewModelBase, IManageProSyncCreditsViewModel, IProSyncStoreHost
    {
        public ManageProSyncCreditsViewModel(Func<IProSyncStoreHost, IAutoSyncStoreViewModel> storeFactory, IViewModelContext viewModelContext)
            : base(viewModelContext)
        {
            DisplayName     = "Manage ProSync Credits";
            YesOkCaption    = "Close";
            // The factory gets this object before construction finishes, which works because every
            // host member returns a constant.
            StoreModel      = storeFactory(this);
        }

        protected override void OnViewAppeared()
        {
            base.OnViewAppeared();
            // Refresh is not awaited; faults go to HandleFaulted under the ProSync aspect.
            StoreModel.Refresh().HandleFaulted(LogAspect.ProSync);
        }

        public IAutoSyncStoreViewModel StoreModel { get; }
        bool IProSyncStoreHost.IsWalletOnly => true;
        Deposition? IProSyncStoreHost.SelectedDeposition => null;
        // The setter discards its value, so the getter stays null.
        bool? IProSyncStoreHost.IsProSyncStoreVisibleOverride { get => null; set { } }
        int IProSyncStoreHost.SegmentCount => 0;
        IReadOnlyList<ProSyncActivationRequest> IProSyncStoreHost.GetActivationRequests() => [];
        Task<IReadOnlyList<ProSyncActivationRequest>> IProSyncStoreHost.SaveForActivation()
            => Task.FromResult<IReadOnlyList<ProSyncActivationRequest>>([]);
        Task IProSyncStoreHost.ReportActivationResults(IReadOnlyList<ProSyncActivationResult> results)
            => Task.CompletedTask;
    }
}
