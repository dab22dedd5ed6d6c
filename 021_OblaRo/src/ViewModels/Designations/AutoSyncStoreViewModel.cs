/*
 * Runs a store page for enabling ProSync on the host's queue of transcripts. Each transcript can
 * be activated by spending wallet credits, by buying it on demand through a browser checkout, or
 * by redeeming free syncs from a wallet entitlement; the page can also top up the wallet. Refresh
 * reads the host's selection and activation requests, loads pricing and then the wallet balance
 * through the store client, and recomputes the charge. Purchases create a checkout intent, open it
 * in the browser, and wait for the result in a background task. Successful results go to the
 * feature activation service and are reported back to the host. The wallet id is cached and is
 * dropped whenever the wallet license changes. The pending flags, loaded flags and balance feed
 * the Can* properties, so each setter raises change notices for every computed property that reads
 * it.
 */
using OblaRo.Collections;
using OblaRo.Commands;
using OblaRo.Extensions;
using OblaRo.Licensing;
using OblaRo.Logging;
using OblaRo.Messaging;
using OblaRo.Models;
using OblaRo.Services;
using OblaRo.Transcripts;
using OblaRo.Web;
using OblaRo.Web.Contracts.V1.Catalog;
using OblaRo.Web.Contracts.V1.Commerce;
using OblaRo.Web.Contracts.V2.Commerce;
using CollectionWebV2CommerceEntitlementV2Dto = OblaRo.Web.Contracts.V2.Commerce.EntitlementV2Dto;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace OblaRo.ViewModels.Designations;

[ServiceRegistration(CreationPolicy.PerDependency, typeof(IAutoSyncStoreViewModel))]
public partial class AutoSyncStoreViewModel : ViewModelBase, IAutoSyncStoreViewModel
{
	/// <summary>
	/// Called once per UseWalletFromAnotherLicense call to get the license dialog's view model.
	/// </summary>
	private readonly Func<IAutoSyncCreditLicenseViewModel> _licenseModel;
	private readonly IFeatureActivationService _featureActivationService;
	private readonly IStoreClient _storeClient;

	/// <summary>
	/// Backs SelectedDeposition; a change made through the property triggers
	/// OnSelectedDepositionChanged, which reruns Refresh.
	/// </summary>
	private Deposition _selectedDeposition = null;
	private decimal _proSyncHours = 0;
	private TimeSpan _proSyncDuration = default;
	private int _transcriptCount = 0;
	private int _segmentCount = 0;
	private decimal _walletBalance = 0;
	private string _creditLicenseIdMasked = string.Empty;
	private string _activeLicenseIdMasked = string.Empty;
	private string _referenceCode = string.Empty;
	/// <summary>
	/// Backs WalletLicenseParams, the license whose wallet is charged; it may differ from the
	/// active license.
	/// </summary>
	private LicenseActivationParameters _creditLicenseParams = default!;
	private LicenseActivationParameters _activeLicenseParams = default!;
	private bool _hasValidSegments = false;
	private bool _isWebApiUnavailable = false;
	private string _webApiError = string.Empty;
	private string _bannerMessage = string.Empty;
	private bool _isPricingVisible = false;
	private bool _isAddToWalletVisible = false;
	private bool _isActivateVisible = false;
	private bool _isOnDemandPurchasePending = false;
	private bool _isAddToWalletPurchasePending = false;
	private string _entitlementsCaption = string.Empty;
	private decimal _onDemandPricePer = 0m;
	private int _addToWalletAmount;
	private int _addToWalletAmountMin;
	private decimal _walletPurchaseRate = 0m;
	private bool _hasLoadedWalletBalance = false;
	/// <summary>
	/// Read and cleared under SyncLock in RefreshWalletBalance, so only the first balance load to
	/// reach the lock chooses the default activation method.
	/// </summary>
	private bool _isFirstLoad = true;
	private bool _hasLoadedPricing = false;
	/// <summary>
	/// Intent of the top-up checkout being waited on; it is null when no top-up is in progress.
	/// </summary>
	private IntentDto? _addToWalletCheckout;
	/// <summary>
	/// Intent of the on-demand checkout this window tracks; the background task's finally only
	/// clears state while this still holds its intent.
	/// </summary>
	private IntentDto? _onDemandCheckout;
	/// <summary>
	/// Depositions paid for by OnDemandCheckout; IsPendingCheckoutForCurrentSet checks the host's
	/// queue against this list.
	/// </summary>
	private IReadOnlyList<Deposition> _pendingCheckoutDepos = Array.Empty<Deposition>();
	/// <summary>
	/// Intent ids that already have a background waiter; it is guarded by locking on the set
	/// itself, because the waiter's finally runs off the UI thread.
	/// </summary>
	private readonly HashSet<string> _inFlightCheckouts = new();
	private bool _isProSyncActivationPending = false;
	/// <summary>
	/// Cached result of GetWalletId; the WalletLicenseParams setter resets it whenever the wallet
	/// license changes.
	/// </summary>
	private string _walletId = null!;
	private ActivationMethod _activationType;
	/// <summary>
	/// Free syncs left on the matching entitlement; it is set from the entitlement's Available on
	/// each wallet refresh and is 0 when none matches.
	/// </summary>
	private int _entitlementsAvailable;

	// Fires after ProSync has been successfully activated.
	public event EventHandler? ProSyncActivated;

	/// <summary>
	/// Catalog from the last RefreshPricing call; while it is empty, RefreshWalletBalance loads
	/// pricing first.
	/// </summary>
	public IReadOnlyList<ProductDto> Products { get; set; } = Array.Empty<ProductDto>();
	/// <summary>
	/// Bulk credit price tiers ordered by QtyMin, rebuilt on each successful pricing load.
	/// </summary>
	public OblaRo.Collections.ObservableList<PriceTierViewModel> CreditTiers { get; } = new();
	/// <summary>
	/// Holds at most one entitlement, the one matching the active on-demand per-unit price;
	/// ActivateUsingEntitlementFor redeems against its PolicyId.
	/// </summary>
	public ObservableList<CollectionWebV2CommerceEntitlementV2Dto> Entitlements { get; set; } = new();

	public AutoSyncStoreViewModel(
		IProSyncStoreHost host,
		ILicenseService licenseService,
		Func<IAutoSyncCreditLicenseViewModel> licenseModel,
		IFeatureActivationService featureActivationService,
		IStoreClient storeClient,
		ITranscriptToolkit transcriptToolkit,
		IViewModelContext viewModelContext) : base(viewModelContext)
	{
		DisplayName = "ProSync";
		Host = host;
		_licenseModel = licenseModel;
		_featureActivationService = featureActivationService;
		_storeClient = storeClient;
		LicenseService = licenseService;
		TranscriptToolkit = transcriptToolkit;
		this.SetViewSynchronizationEnabled(CreditTiers, true);
		this.SetViewSynchronizationEnabled(Entitlements, true);
	}

	public void ShowEntitlementActivation()
	{
		IsActivationTypeEntitlement = true;
	}

	public void ShowOnDemandActivation()
	{
		IsActivationTypeOnDemand = true;
	}

	public void ShowCreditsActivation()
	{
		IsActivationTypeCredits = true;
	}

	public void ShowAddToWallet()
	{
		IsAddToWalletVisible = true;
	}

	public void ShowPricing()
	{
		IsPricingVisible = true;
	}

	/// <summary>
	/// In wallet-only mode nothing changes, so the top-up panel stays in front; otherwise the
	/// activate panel is shown, which hides pricing through the visibility setters.
	/// </summary>
	public void HidePricing()
	{
		if (Host.IsWalletOnly)
		{
			return;
		}

		IsActivateVisible = true;

		// Only an override forcing the store visible is cleared; a false or null override is left
		// as it is.
		if (Host.IsProSyncStoreVisibleOverride == true)
		{
			Host.IsProSyncStoreVisibleOverride = null;
		}
	}

	/// <summary>
	/// Entry point for updating the page; the order is: wallet license, charge figures, then either
	/// the wallet-only path or the selection, balance and pending-purchase steps.
	/// </summary>
	public async Task Refresh()
	{
		// The saved wallet license is used only when no wallet license is set yet, so a wallet
		// chosen in this session is kept.
		if (WalletLicenseParams.LicenseKey == null)
		{
			LoadSavedWalletLicense();
		}

		UpdateActivationSet();

		// Wallet-only mode needs no selection or pending-purchase handling, just the balance and
		// the top-up panel.
		if (Host.IsWalletOnly)
		{
			await RefreshWalletBalance();
			UpdateSyncCharge();
			IsAddToWalletVisible = true;
			return;
		}

		var depo = Host.SelectedDeposition;

		// Assigning a new selection triggers OnSelectedDepositionChanged, which calls Refresh
		// again; on that pass the selections match and the balance and resume steps run, so this
		// pass returns.
		if (depo != SelectedDeposition)
		{
			// A tracked purchase is forgotten only when none of its depositions is still queued;
			// its background waiter is not stopped, and its finally then skips the view state
			// because the intent no longer matches.
			if (!IsPendingCheckoutForCurrentSet())
			{
				IsOnDemandPurchasePending = false;
				OnDemandCheckout = null;
				_pendingCheckoutDepos = Array.Empty<Deposition>();
			}

			SelectedDeposition = depo;
			return;
		}

		await RefreshWalletBalance();

		IsActivateVisible = true;
		UpdateSyncCharge();

		await ReattachPendingCheckout(depo);
	}

	/// <summary>
	/// True only when an on-demand checkout is tracked and at least one queued request's deposition
	/// belongs to it.
	/// </summary>
	bool IsPendingCheckoutForCurrentSet()
	{
		return OnDemandCheckout != null &&
			   Host.GetActivationRequests().Any(r => _pendingCheckoutDepos.Contains(r.Deposition));
	}

	async Task ReattachPendingCheckout(Deposition focused)
	{
		// A purchase is already tracked, so there is nothing to resume.
		if (OnDemandCheckout != null)
		{
			return;
		}

		// The picked transcript first (it drives the page), then the rest of the queue — so a
		// purchase started for any of them resumes and waits wherever the user navigates.
		var depos = Host.GetActivationRequests().Select(r => r.Deposition).ToList();

		// When the focused transcript is already queued, it keeps its queue position instead of
		// moving to the front.
		if (focused != null && !depos.Contains(focused))
		{
			depos.Insert(0, focused);
		}

		// Each deposition costs one service call until the first one with a pending intent is
		// found; only that purchase is resumed, covering every deposition whose stored intent
		// matches.
		foreach (var depo in depos)
		{
			var (pending, intent) = await _featureActivationService.IsProSyncActivationPending(depo);

			if (pending && intent != null)
			{
				OnOnDemandCheckoutBegin(intent, DepositionsInCheckout(intent.Id, depo));
				return;
			}
		}
	}

	/// <summary>
	/// Loads products, fills CreditTiers and the on-demand unit price; any missing piece throws and
	/// is reported through OnStoreException.
	/// </summary>
	public async Task RefreshPricing()
	{
		// Cleared first so the price captions show placeholders while loading, and stay that way
		// if the load fails.
		HasLoadedPricing = false;

		try
		{
			// Products is assigned before the checks below, so a catalog that fails them is still
			// kept; RefreshWalletBalance will then not retry pricing, because Products is not
			// empty.
			Products = (await _storeClient.GetProductsAsync()).Items;

			// Uses the first price of the first CreditsBulk product; if the product, price or
			// tiers are missing the chain yields null, and an empty Prices list throws, which is
			// also caught.
			var tiered = Products
				.FirstOrDefault(p => p.Kind == ProductKindDto.CreditsBulk)
				?.Prices[0]?.Tiers
				?.OrderBy(t => t.QtyMin)
				.Select(t => new PriceTierViewModel(t, ViewModelContext))
				.ToReadOnly();

			if (tiered is null)
			{
				throw new Exception("No tiered credit product found.");
			}

			CreditTiers.SetItems(tiered);

			// The on-demand unit price is the Amount of the first CreditsOnDemand product's first
			// price.
			OnDemandPricePer = Products
				.FirstOrDefault(p => p.Kind == ProductKindDto.CreditsOnDemand)
				?.Prices[0]?.Amount ??
				throw new Exception("No on-demand product found.");

			// Set only after both the tiers and the on-demand price were found.
			HasLoadedPricing = true;
			IsWebApiUnavailable = false;
		}
		catch (Exception ex)
		{
			OnStoreException(ex);
		}
	}

	/// <summary>
	/// Returns true only when the wallet balance and entitlements both loaded; it returns false
	/// when no wallet can be resolved or any store call throws.
	/// </summary>
	public async Task<bool> RefreshWalletBalance()
	{
		try
		{
			// Pricing is loaded first because the entitlement match below needs the product
			// catalog.
			if (Products.Count == 0)
			{
				await RefreshPricing();
			}

			HasLoadedWalletBalance = false;

			var walletId = await GetWalletId();

			if (walletId == null)
			{
				return false;
			}

			var balance = await _storeClient.GetWalletBalance(walletId);
			var firstLoad = false;

			using (TimedLocker.Lock(SyncLock))
			{
				if (_isFirstLoad)
				{
					firstLoad = true;
					_isFirstLoad = false;
				}
			}

			// The first successful load picks the default method from the balance: 3.5 selects
			// Credits, 0 selects OnDemand; later loads leave the user's choice alone.
			if (firstLoad)
			{
				ActivationType = balance > 0 ?
					ActivationMethod.Credits :
					ActivationMethod.OnDemand;
			}

			WalletBalance = balance;
			HasLoadedWalletBalance = true;

			var entitlementsPage = await _storeClient.GetEntitlements(walletId);
			IReadOnlyList<CollectionWebV2CommerceEntitlementV2Dto> entitlements = entitlementsPage.Items;

			// An entitlement counts only if it matches the active CreditsOnDemand product and that
			// product's active PerUnit price.
			var product = Products.FirstOrDefault(p => p.Active && p.Kind == ProductKindDto.CreditsOnDemand);
			var price = product?.Prices.FirstOrDefault(p => p.Active && p.Kind == ProductPriceKindDto.PerUnit);

			// Without such a product and price, no entitlement can match, so the list is emptied.
			if (product == null || price == null)
			{
				entitlements = Array.Empty<CollectionWebV2CommerceEntitlementV2Dto>();
			}

			// Only the first entitlement matching both ids is used.
			var entitlement = entitlements.FirstOrDefault(e =>
				e.ProductId == product?.Id &&
				e.PriceId == price?.Id);

			EntitlementsCaption = DescribeEntitlement(entitlement);
			EntitlementsAvailable = entitlement?.Available ?? 0;

			if (entitlement != null)
			{
				Entitlements.SetItems(entitlement);
			}
			else
			{
				Entitlements.Clear();
			}

			IsWebApiUnavailable = false;
			return true;
		}
		catch (Exception ex)
		{
			OnStoreException(ex);
			EntitlementsCaption = string.Empty;
			EntitlementsAvailable = 0;
			Entitlements.Clear();
			return false;
		}
		finally
		{
			// Raised in every outcome because HasEntitlements and the captions also read the
			// Entitlements collection, whose changes raise nothing here.
			OnPropertyChanged(nameof(HasEntitlements));
			OnPropertyChanged(nameof(EntitlementsLinkCaption));
			OnPropertyChanged(nameof(CanActivateUsingEntitlement));
		}
	}

	/// <summary>
	/// Builds the free-sync caption. It returns empty for a null entitlement or a term other than
	/// monthly or yearly. QuantityPerTerm is floored, so 2.7 monthly gives "2 free syncs every
	/// month" and 1 gives "one free sync".
	/// </summary>
	internal static string DescribeEntitlement(CollectionWebV2CommerceEntitlementV2Dto? entitlement)
	{
		if (entitlement == null)
		{
			return string.Empty;
		}

		var term = entitlement.Term switch
		{
			OblaRo.Web.Contracts.V2.Commerce.EntitlementPolicyTermDto.Monthly => "every month",
			OblaRo.Web.Contracts.V2.Commerce.EntitlementPolicyTermDto.Yearly => "every year",
			_ => string.Empty
		};

		if (term.Length == 0)
		{
			return string.Empty;
		}

		var quantity = (int)Math.Floor(entitlement.QuantityPerTerm);
		var count = quantity == 1 ? "one free sync" : $"{quantity:N0} free syncs";

		return $"With this license\nyou receive {count} {term}.";
	}

	/// <summary>
	/// Logs the exception, shows a message chosen by exception type (the connectivity message by
	/// default), and marks the web API unavailable, which turns off CanAddToWallet.
	/// </summary>
	void OnStoreException(Exception ex)
	{
		Log.Warning("Exception calling web api.", LogAspect.Account, ex.ToString());

		var msg = "Unable to reach checkout services. Check your internet connection.";

		if (ex is WebApiAuthException)
		{
			msg = "ProSync checkout is not available with Emergency Activation.";
		}
		else if (ex is WebApiWalletAccessException)
		{
			msg = "The selected wallet is not available to this license. Choose the wallet again using its license ID and password.";
		}

		WebApiError = msg;
		IsWebApiUnavailable = true;
	}

	public async Task OpenAddToWalletCheckoutInBrowser()
	{
		// Opens the page only while a top-up is pending and its intent is still held.
		if (IsAddToWalletPurchasePending && AddToWalletCheckout is { } intent)
		{
			await Commands.OpenInBrowser.Execute(intent.CheckoutUrl);
		}
	}

	public async Task OpenOnDemandCheckoutInBrowser()
	{
		// Opens the page only while an on-demand purchase is pending and its intent is still held.
		if (IsOnDemandPurchasePending && OnDemandCheckout is { } intent)
		{
			await Commands.OpenInBrowser.Execute(intent.CheckoutUrl);
		}
	}

	/// <summary>
	/// Cancelling only clears local state; the background wait started in BeginAddToWalletCheckout
	/// keeps running, so a payment made later still updates the balance when the result arrives.
	/// </summary>
	public async Task CancelAddToWalletCheckout()
	{
		var lineBreak = Str.Nl2;

		var msg =
			$"Are you sure you want to cancel the purchase?{lineBreak}" +
			$"Once you cancel, close the checkout page that opened in your web brower.{lineBreak}" +
			$"If you choose continue with payment after you cancel, the purchase will go through but you will need to refresh your credit balance to see the additional credits.";

		var title = "Cancel ProSync Credits Purchase";

		var config = MessageBox.QuestionWithCancel(
			msg,
			title,
			"Yes, Cancel Purchase",
			"No, Go Back",
			MessageBoxButtonOrder.NoYes);

		var result = await NavigationService.ShowMessageDialog(config);

		if (result != DialogResult.Yes)
		{
			return;
		}

		IsAddToWalletPurchasePending = false;
		AddToWalletCheckout = null;
	}

	/// <summary>
	/// After confirmation, the stored pending record is removed for every deposition in the
	/// purchase so ReattachPendingCheckout will not resume it. The background waiter is not
	/// stopped, so a payment completed later still activates the transcripts it covers.
	/// </summary>
	public async Task CancelOnDemandCheckout()
	{
		var lineBreak = Str.Nl2;

		var msg =
			$"Are you sure you want to cancel the purchase?{lineBreak}" +
			$"Once you cancel, close the checkout page that opened in your web brower.{lineBreak}" +
			$"If you choose continue with payment after you cancel, the purchase will go through but you will need to refresh in order to see the ProSync activation.";

		var title = "Cancel ProSync On-Demand Purchase";

		var config = MessageBox.QuestionWithCancel(
			msg,
			title,
			"Yes, Cancel Purchase",
			"No, Go Back",
			MessageBoxButtonOrder.NoYes);

		var result = await NavigationService.ShowMessageDialog(config);

		if (result != DialogResult.Yes)
		{
			return;
		}

		if (OnDemandCheckout is { } intent)
		{
			// Starts from SelectedDeposition, then adds every transcript whose stored intent id
			// matches this purchase.
			var depos = DepositionsInCheckout(intent.Id, SelectedDeposition);

			if (depos.Count > 0)
			{
				await _featureActivationService.ClearPendingProSyncCheckout(depos);
			}
		}

		IsOnDemandPurchasePending = false;
		OnDemandCheckout = null;
	}

	/// <summary>
	/// Starts a wallet top-up: it creates the checkout intent, opens it in the browser, and waits
	/// for the result in a background task that updates the balance.
	/// </summary>
	public async Task BeginAddToWalletCheckout()
	{
		// The setter clamps the amount to 1–1000, so this only triggers while the backing field
		// still holds its initial 0.
		if (AddToWalletAmount < .01m)
		{
			await NavigationService.ShowWarningDialog("Please enter the number of credits you want to purchase.", "Error");
			return;
		}

		// First throws when no CreditsBulk product is loaded; that exception is not caught here
		// and reaches the caller.
		var product = Products.First(p => p.Kind == ProductKindDto.CreditsBulk);
		var price = product.Prices[0];
		// For example, 25 credits at a tier price of 9 gives a subtotal of 225.
		var subtotal = AddToWalletAmount * AddToWalletPricePer;
		var quantity = AddToWalletAmount;
		var walletId = await GetWalletId();

		if (walletId == null)
		{
			return;
		}

		var plan = new WalletDepositPlanDto(
			walletId,
			quantity,
			1);

		var intent = await _storeClient.BeginCheckout(product, price, subtotal, quantity, plan);
		AddToWalletCheckout = intent;
		IsAddToWalletPurchasePending = true;

		await OpenAddToWalletCheckoutInBrowser();

		// Item2 of the checkout result is the new wallet balance. A TimeoutException is ignored,
		// and the finally still clears the pending top-up, so the balance stays as it was until
		// the next refresh.
		AddToWalletCheckoutTask = Task.Run(async () =>
		{
			try
			{
				var newBalance = (await _storeClient.GetCheckoutResult(intent.Id)).Item2;

				WalletBalance = newBalance;
				HasLoadedWalletBalance = true;
				IsWebApiUnavailable = false;

				ViewModelContext.AppMessenger.Notify(DescribeWalletPurchase(quantity, newBalance));

				// Outside wallet-only mode the page switches to paying with credits and returns to
				// the activate panel.
				if (!Host.IsWalletOnly)
				{
					IsActivationTypeCredits = true;
					HidePricing();
				}
			}
			catch (TimeoutException)
			{
			}
			catch (Exception ex)
			{
				OnStoreException(ex);
				IsWebApiUnavailable = true;
			}
			finally
			{
				AddToWalletCheckout = null;
				IsAddToWalletPurchasePending = false;
			}
		});

		// Logs the task if it faults, since nothing awaits it.
		AddToWalletCheckoutTask.HandleFaulted(LogAspect.Ui);
	}

	internal Task AddToWalletCheckoutTask { get; private set; } = null!;

	/// <summary>
	/// For example, (5, 12.5) gives "5 ProSync credits added. Your balance is now 12.50."
	/// </summary>
	internal static string DescribeWalletPurchase(int quantity, decimal balance)
	{
		var credits = quantity == 1 ? "1 ProSync credit" : $"{quantity:N0} ProSync credits";

		return $"{credits} added. Your balance is now {balance:N2}.";
	}

	public async Task BeginOnDemandCheckout()
	{
		// The host saves the queue and returns the requests to activate; an empty list means there
		// is nothing to buy.
		var requests = await Host.SaveForActivation();

		if (requests.Count > 0)
		{
			await BeginOnDemandCheckoutFor(requests);
		}
	}

	/// <summary>
	/// Validates every request, quotes them all at once, starts one bulk checkout, records it for
	/// resuming, then opens it in the browser. Errors show through OnStoreException rather than a
	/// dialog.
	/// </summary>
	public async Task BeginOnDemandCheckoutFor(IReadOnlyList<ProSyncActivationRequest> requests)
	{
		if (requests.Count == 0)
		{
			return;
		}

		// Rejects the whole batch if any transcript's charge rounds below one hundredth of a
		// credit.
		if (requests.Any(r => ProSyncPricing.CreditsForDuration(r.Duration) < .01m))
		{
			await NavigationService.ShowWarningDialog("Cannot purchase because video runtime is too short.", "Error");
			return;
		}

		if (!ProSyncReferenceCodes.IsValid(ReferenceCode))
		{
			await NavigationService.ShowWarningDialog("The reference code must be 64 characters or fewer.", "Error");
			return;
		}

		var referenceCode = ProSyncReferenceCodes.Normalize(ReferenceCode);

		try
		{
			var walletId = await GetWalletId() ?? throw new Exception("Cannot purchase ProSync. No wallet found.");

			// Quote every transcript in one call, then start a single checkout for them all.
			var items = requests
				.Select(r => _featureActivationService.GetProSyncBulkActivationItem(r.Deposition, r.Duration, referenceCode))
				.ToList();

			// Each quote item carries one transcript's duration in hours and its subject id; the
			// quote must offer an on-demand product.
			var quote = await _storeClient.QuoteProSync(items.Select(i => new ProSyncQuoteItemRequest(i.DurationHours, i.SubjectId)).ToList());
			var onDemand = quote.OnDemand ?? throw new Exception("Cannot purchase ProSync. No on-demand product found.");

			var intent = await _storeClient.BeginBulkCheckout(walletId, onDemand, items);
			var depos = requests.Select(r => r.Deposition).ToList();

			// Remember the purchase so it can be resumed if the user navigates away before it completes.
			await _featureActivationService.RecordPendingProSyncCheckout(depos, intent, referenceCode);

			// Begins tracking before the browser opens, so the pending state exists by the time
			// the user reaches the page.
			OnOnDemandCheckoutBegin(intent, depos);

			await OpenOnDemandCheckoutInBrowser();
		}
		catch (Exception ex)
		{
			OnStoreException(ex);
		}
	}

	// Tracks a pending on-demand purchase for any number of transcripts and waits on it
	// in the background.
	void OnOnDemandCheckoutBegin(IntentDto intent, IReadOnlyList<Deposition> depos)
	{
		// Already tracking and awaiting this purchase (e.g. resumed while still pending).
		if (OnDemandCheckout?.Id == intent.Id)
		{
			return;
		}

		OnDemandCheckout = intent;
		IsOnDemandPurchasePending = true;
		_pendingCheckoutDepos = depos;

		// Resume may run more than once for the same intent — wait on it only once.
		lock (_inFlightCheckouts)
		{
			if (!_inFlightCheckouts.Add(intent.Id))
			{
				return;
			}
		}

		// The wait runs off the calling thread; whatever the outcome, the finally frees the intent
		// id so a later resume can wait on it again.
		OnDemandCheckoutTask = Task.Run(async () =>
		{
			try
			{
				await CompleteOnDemandCheckout(intent, depos);
			}
			catch (TimeoutException)
			{
			}
			catch (Exception ex)
			{
				OnStoreException(ex);
			}
			finally
			{
				lock (_inFlightCheckouts)
				{
					_inFlightCheckouts.Remove(intent.Id);
				}

				// only touch the view-bound state if this window still owns the purchase
				if (OnDemandCheckout?.Id == intent.Id)
				{
					OnDemandCheckout = null;
					IsOnDemandPurchasePending = false;
					// Resets the deposition list along with the intent, so
					// IsPendingCheckoutForCurrentSet reports false afterwards.
					_pendingCheckoutDepos = Array.Empty<Deposition>();
				}
			}
		});

		OnDemandCheckoutTask.HandleFaulted(LogAspect.Ui);
	}

	internal Task OnDemandCheckoutTask { get; private set; } = null!;

	// Waits for the purchase to be paid, then activates each transcript the server fulfilled; a
	// transcript activates only with the token the server returns for it.
	async Task CompleteOnDemandCheckout(IntentDto intent, IReadOnlyList<Deposition> depos)
	{
		// Blocks until the checkout resolves; its fulfillment lists one result per subject id,
		// plus the wallet balance afterwards.
		var fulfillment = (await _storeClient.GetBulkCheckoutResult(intent.Id)).Fulfillment;
		// ToDictionary throws if two depositions share a subject id; the background task then
		// reports it through OnStoreException.
		var depositionsBySubject = depos.ToDictionary(d => _featureActivationService.GetFeatureActivationSubjectId(d));
		var results = new List<ProSyncActivationResult>(fulfillment.Results.Count);

		foreach (var result in fulfillment.Results)
		{
			// Results for subject ids not in this purchase's deposition list are skipped.
			if (!depositionsBySubject.TryGetValue(result.SubjectId, out var depo))
			{
				continue;
			}

			if (result.Status == ActivationResultStatusDto.Succeeded && result.Jwt is { } jwt)
			{
				// The reference code is read from the deposition's stored attributes, because this
				// path can run after a resume, when ReferenceCode may have changed.
				await _featureActivationService.ActivateProSync(depo, jwt, depo.Attributes?.ProSyncActivationReferenceCode);
				results.Add(new ProSyncActivationResult(depo, true, result.Credits));
			}
			else
			{
				results.Add(new ProSyncActivationResult(depo, false, result.Credits, DescribeFailure(result)));
			}
		}

		// The balance comes from the fulfillment instead of a separate wallet call.
		WalletBalance = fulfillment.WalletBalanceAfter;
		HasLoadedWalletBalance = true;
		IsWebApiUnavailable = false;

		await ReportOutcome(results);
	}

	/// <summary>
	/// Fetches the single checkout result, requires Item1 to be a FeatureActivationOutcomeDto, and
	/// activates only the first deposition; an empty list throws.
	/// </summary>
	async Task CompleteLegacyOnDemandCheckout(IntentDto intent, IReadOnlyList<Deposition> depos)
	{
		var result = await _storeClient.GetCheckoutResult(intent.Id);

		if (result.Item1 is not FeatureActivationOutcomeDto featureOutcome)
		{
			throw new Exception("Invalid result.");
		}

		await ActivateProSyncOnDemand(depos[0], featureOutcome);
	}

	// the transcripts paid for by a pending purchase: the ones known to this window first,
	// then every transcript whose stored intent matches the purchase.
	List<Deposition> DepositionsInCheckout(string intentId, params Deposition?[] known)
	{
		var depos = new List<Deposition>();

		foreach (var d in known)
		{
			if (d != null && !depos.Contains(d))
			{
				depos.Add(d);
			}
		}

		// A null Depositions list is treated as empty; for example, known [A, null] and toolkit
		// transcripts A, B, C where only B stores the intent id gives [A, B].
		foreach (var d in TranscriptToolkit.Depositions ?? ReadOnlyArray<Deposition>.Empty)
		{
			if (d.Attributes?.ProSyncActivationIntentId == intentId && !depos.Contains(d))
			{
				depos.Add(d);
			}
		}

		return depos;
	}

	/// <summary>
	/// Lets the user pick the wallet of another license or go back to the active license; an
	/// outside wallet is saved in settings only after its balance loads.
	/// </summary>
	public async Task UseWalletFromAnotherLicense()
	{
		var vm = _licenseModel.Invoke();

		// The dialog is pre-filled with the current wallet license unless the active license is
		// solo online and is that same license.
		if (ActiveLicenseParams.Method != LicenseActivationMethod.SoloOnline ||
			WalletLicenseParams.LicenseKey != ActiveLicenseParams.LicenseKey)
		{
			vm.CreditLicenseActivationParams = WalletLicenseParams;
		}

		vm.ActivatedLicenseKeyMasked = ActiveLicenseParams.LicenseKey?.Mask(4, StringMaskPosition.Begin, '•');

		var result = await vm.ShowDialog();

		if (result != DialogResult.Yes)
		{
			return;
		}

		// Choosing the active license also removes the saved wallet key, so LoadSavedWalletLicense
		// finds nothing on the next view.
		if (vm.UseActivatedLicenseKey)
		{
			WalletLicenseParams = ActiveLicenseParams;
			AppSettings.ProSync.WalletLicenseKey = null;
			await RefreshWalletBalance();
			return;
		}

		var p = vm.CreditLicenseActivationParams;
		WalletLicenseParams = p;

		// The saved form "key-pw" is read back by LoadSavedWalletLicense, which accepts exactly
		// two '-'-separated parts with a numeric first part.
		if (await RefreshWalletBalance() &&
			p.LicenseKey is { } key &&
			p.Password is { } pw)
		{
			AppSettings.ProSync.WalletLicenseKey = $"{key}-{pw}";
		}
	}

	/// <summary>
	/// The WalletLicenseParams setter drops the cached wallet id when the license changes, so the
	/// refresh looks the wallet up again.
	/// </summary>
	public async Task UseWalletFromActiveLicense()
	{
		WalletLicenseParams = ActiveLicenseParams;
		await RefreshWalletBalance();
	}

	/// <summary>
	/// Resolves the wallet id in order: the cached id, the wallet license, then the license
	/// provider's activation parameters, which become both the active and wallet license. It
	/// returns null when none is available.
	/// </summary>
	async Task<string?> GetWalletId()
	{
		if (_walletId is { } id)
		{
			return id;
		}

		var p = WalletLicenseParams;

		if (p.LicenseKey == null)
		{
			if (!LicenseService.Status.Provider.TryGetActivationParameters(out p))
			{
				return null;
			}

			ActiveLicenseParams = p;
			WalletLicenseParams = p;
		}

		// A null lookup result is cached as null, so the next call looks the wallet up again.
		id = await _storeClient.LookupWalletV2(p);
		_walletId = id;

		return id;
	}

	/// <summary>
	/// Applies a single on-demand activation outcome, then refreshes the wallet; errors are only
	/// logged, and the pending flag is always cleared.
	/// </summary>
	public async Task ActivateProSyncOnDemand(Deposition depo, FeatureActivationOutcomeDto outcome)
	{
		IsProSyncActivationPending = true;

		try
		{
			await _featureActivationService.ActivateProSync(depo, outcome, depo.Attributes?.ProSyncActivationReferenceCode);
			// The outcome's balance is shown at once, before the full refresh below also reloads
			// entitlements.
			WalletBalance = outcome.WalletBalanceAfter;
			await RefreshWalletBalance();
			ViewModelContext.AppMessenger.Notify("ProSync activated for '" + depo.GetLabel() + "'");
			ProSyncActivated?.Invoke(this, EventArgs.Empty);
		}
		catch (Exception ex)
		{
			Log.Handle(ex, LogAspect.Account);
		}
		finally
		{
			IsProSyncActivationPending = false;
		}
	}

	public async Task ActivateProSyncUsingCredits()
	{
		var requests = await Host.SaveForActivation();

		if (requests.Count > 0)
		{
			await ActivateUsingCreditsFor(requests);
		}
	}

	public async Task<IReadOnlyList<ProSyncActivationResult>> ActivateUsingCreditsFor(IReadOnlyList<ProSyncActivationRequest> requests)
	{
		if (requests.Count == 0)
		{
			return Array.Empty<ProSyncActivationResult>();
		}

		// validate before marking the activation pending, or this early return would
		// leave the buttons permanently disabled
		if (!ProSyncReferenceCodes.IsValid(ReferenceCode))
		{
			await NavigationService.ShowWarningDialog("The reference code must be 64 characters or fewer.", "Error");
			return Array.Empty<ProSyncActivationResult>();
		}

		var referenceCode = ProSyncReferenceCodes.Normalize(ReferenceCode);
		IsProSyncActivationPending = true;

		try
		{
			// Thrown inside the try, so a zero-length transcript makes the whole batch report as
			// failed through ReportBatchFailure.
			if (requests.Any(r => r.Duration <= TimeSpan.Zero))
			{
				throw new Exception("Cannot activate ProSync. Segment duration is zero.");
			}

			var walletId = await GetWalletId() ?? throw new Exception("Cannot activate ProSync. No wallet found.");

			// one bulk spend for the whole set
			var items = requests
				.Select(r => _featureActivationService.GetProSyncBulkActivationItem(r.Deposition, r.Duration, referenceCode))
				.ToList();

			// Zip pairs request i with item i, so the items must keep the request order; a
			// repeated subject id makes ToDictionary throw, and the batch fails.
			var depositionsBySubject = requests
				.Zip(items, (r, i) => (SubjectId: i.SubjectId, Depo: r.Deposition))
				.ToDictionary(x => x.SubjectId, x => x.Depo);

			var response = await _storeClient.BulkSpend(walletId, items);
			var results = new List<ProSyncActivationResult>(response.Results.Count);

			// Only results whose subject id maps to a request are activated or reported; a request
			// with no result is left out of the list.
			foreach (var result in response.Results)
			{
				if (depositionsBySubject.TryGetValue(result.SubjectId, out var depo))
				{
					if (result.Status == ActivationResultStatusDto.Succeeded && result.Jwt is { } jwt)
					{
						await _featureActivationService.ActivateProSync(depo, jwt, referenceCode);
						results.Add(new ProSyncActivationResult(depo, true, result.Credits));
					}
					else
					{
						results.Add(new ProSyncActivationResult(depo, false, result.Credits, DescribeFailure(result)));
					}
				}
			}

			WalletBalance = response.WalletBalanceAfter;
			HasLoadedWalletBalance = true;
			IsWebApiUnavailable = false;

			await ReportOutcome(results);
			return results;
		}
		catch (Exception ex)
		{
			OnStoreException(ex);
			// spend failed: mark each one failed rather than charged
			return await ReportBatchFailure(requests);
		}
		finally
		{
			IsProSyncActivationPending = false;
		}
	}

	/// <summary>
	/// Runs in this order: status message, host report, the ProSyncActivated event if anything
	/// succeeded, and a warning dialog if anything failed.
	/// </summary>
	async Task ReportOutcome(IReadOnlyList<ProSyncActivationResult> results)
	{
		NotifyActivationOutcome(results);
		await Host.ReportActivationResults(results);

		if (results.Any(r => r.Succeeded))
		{
			ProSyncActivated?.Invoke(this, EventArgs.Empty);
		}

		var failed = results.Where(r => !r.Succeeded).ToList();

		if (failed.Count > 0)
		{
			await NavigationService.ShowWarningDialog(DescribeFailures(failed), "ProSync Not Enabled");
		}
	}

	/// <summary>
	/// Uses WebApiError, which the caller's OnStoreException has just set, as every transcript's
	/// failure message.
	/// </summary>
	async Task<IReadOnlyList<ProSyncActivationResult>> ReportBatchFailure(IReadOnlyList<ProSyncActivationRequest> requests)
	{
		// every transcript in the set is reported as failed
		var failed = requests.Select(r => new ProSyncActivationResult(r.Deposition, false, 0m, WebApiError)).ToList();
		await Host.ReportActivationResults(failed);
		return failed;
	}

	/// <summary>
	/// For example, two failures give "ProSync could not be enabled for 2 transcripts:", one bullet
	/// per transcript with its message or "Activation failed", then the note that nothing was
	/// charged.
	/// </summary>
	internal static string DescribeFailures(IReadOnlyList<ProSyncActivationResult> failed)
	{
		var header = failed.Count == 1
			? "ProSync could not be enabled for this transcript:"
			: $"ProSync could not be enabled for {failed.Count:N0} transcripts:";

		var lines = failed.Select(r => "•  " + r.Deposition.GetLabel() + " — " + (r.Message ?? "Activation failed"));

		return header + Str.Nl2 + string.Join(Str.Nl, lines) + Str.Nl2 +
			"Nothing was charged for " + (failed.Count == 1 ? "it" : "them") + ". You can try again once the problem is resolved.";
	}

	/// <summary>
	/// InsufficientFunds always reads "Insufficient credits"; other reasons use the server message,
	/// or "Activation failed" when it is empty.
	/// </summary>
	static string DescribeFailure(BulkActivationResultDto result)
	{
		return result.Reason switch
		{
			ActivationFailureReasonDto.InsufficientFunds => "Insufficient credits",
			_ => string.IsNullOrEmpty(result.Message) ? "Activation failed" : result.Message
		};
	}

	/// <summary>
	/// For example, 3 successes and 1 failure give "ProSync activated for 3 transcripts; 1 could
	/// not be activated". An empty list falls through to "for 0 transcripts".
	/// </summary>
	void NotifyActivationOutcome(IReadOnlyList<ProSyncActivationResult> results)
	{
		var succeeded = results.Where(r => r.Succeeded).ToList();
		var failedCount = results.Count - succeeded.Count;

		string message;

		if (succeeded.Count == 1 && failedCount == 0)
		{
			message = "ProSync activated for '" + succeeded[0].Deposition.GetLabel() + "'";
		}
		else if (succeeded.Count > 0)
		{
			message = $"ProSync activated for {succeeded.Count} transcripts" +
				(failedCount > 0 ? $"; {failedCount} could not be activated" : string.Empty);
		}
		else if (results.Count == 1)
		{
			message = "ProSync could not be activated for '" + results[0].Deposition.GetLabel() + "': " + results[0].Message;
		}
		else
		{
			message = $"ProSync could not be activated for {results.Count} transcripts";
		}

		ViewModelContext.AppMessenger.Notify(message);
	}

	/// <summary>
	/// The free-sync count is checked against the unsaved queue, so a shortfall returns before the
	/// host saves anything.
	/// </summary>
	public async Task ActivateProSyncUsingEntitlement()
	{
		var requests = Host.GetActivationRequests();

		if (requests.Count == 0)
		{
			return;
		}

		// Fail fast with a mode-specific message when there are fewer free syncs than transcripts.
		if (EntitlementsAvailable < requests.Count)
		{
			await NavigationService.ShowWarningDialog(DescribeEntitlementShortfall(EntitlementsAvailable, requests.Count), "Not Enough Free Syncs");
			return;
		}

		var saved = await Host.SaveForActivation();

		if (saved.Count > 0)
		{
			await ActivateUsingEntitlementFor(saved);
		}
	}

	/// <summary>
	/// Redeems one free sync of the wallet's entitlement per transcript. A transcript that fails is
	/// reported on its own, so the ones already activated stay reported as activated.
	/// </summary>
	public async Task<IReadOnlyList<ProSyncActivationResult>> ActivateUsingEntitlementFor(IReadOnlyList<ProSyncActivationRequest> requests)
	{
		if (requests.Count == 0)
		{
			return Array.Empty<ProSyncActivationResult>();
		}

		if (!ProSyncReferenceCodes.IsValid(ReferenceCode))
		{
			await NavigationService.ShowWarningDialog("The reference code must be 64 characters or fewer.", "Error");
			return Array.Empty<ProSyncActivationResult>();
		}

		var referenceCode = ProSyncReferenceCodes.Normalize(ReferenceCode);
		IsProSyncActivationPending = true;

		try
		{
			// Inside the try, so a zero-length transcript reports every request in the batch as
			// failed.
			if (requests.Any(r => r.Duration <= TimeSpan.Zero))
			{
				throw new Exception("Cannot activate ProSync. Segment duration is zero.");
			}

			var walletId = await GetWalletId() ?? throw new Exception("Cannot activate ProSync. No wallet found.");
			var policyId = Entitlements.FirstOrDefault()?.PolicyId ?? throw new Exception("Cannot activate ProSync. No free syncs found.");
			var results = new List<ProSyncActivationResult>(requests.Count);

			foreach (var request in requests)
			{
				try
				{
					await _featureActivationService.ActivateProSync(request.Deposition, request.Duration, walletId, policyId, referenceCode);
					results.Add(new ProSyncActivationResult(request.Deposition, true, 0m));
				}
				catch (Exception ex)
				{
					results.Add(new ProSyncActivationResult(request.Deposition, false, 0m, ex.Message));
				}
			}

			IsWebApiUnavailable = false;

			await ReportOutcome(results);
			// The count of free syncs left comes with the wallet refresh.
			await RefreshWalletBalance();
			return results;
		}
		catch (Exception ex)
		{
			OnStoreException(ex);
			return await ReportBatchFailure(requests);
		}
		finally
		{
			IsProSyncActivationPending = false;
		}
	}

	/// <summary>
	/// For example, (1, 3) gives "You have 1 free sync, but 3 transcripts need ProSync." followed
	/// by the advice paragraph.
	/// </summary>
	internal static string DescribeEntitlementShortfall(int available, int needed)
	{
		var have = available == 1 ? "1 free sync" : $"{available:N0} free syncs";

		return $"You have {have}, but {needed:N0} transcripts need ProSync." + Str.Nl2 +
			"Free syncs are applied to all of them at once, so there are not enough to go around. " +
			"Remove transcripts from the queue, or enable sync using credits or on-demand.";
	}

	protected override void OnViewAppeared()
	{
		base.OnViewAppeared();
		LoadSavedWalletLicense();
	}

	/// <summary>
	/// Reads the saved wallet key in the form "id-password"; anything else is ignored and the
	/// current wallet license is kept. The id is re-rendered, so "007" becomes "7".
	/// </summary>
	void LoadSavedWalletLicense()
	{
		if (AppSettings.ProSync.WalletLicenseKey is { } v)
		{
			string[] parts = v.Split('-');

			if (parts.Length == 2 &&
				int.TryParse(parts[0], out int id) &&
				!string.IsNullOrWhiteSpace(parts[1]))
			{
				WalletLicenseParams = new LicenseActivationParameters(
					LicenseActivationMethod.SoloOnline,
					null,
					id.ToString(),
					parts[1],
					null,
					null,
					null);
			}
		}
	}

	protected override void OnViewDetached()
	{
		base.OnViewDetached();
	}

	/// <summary>
	/// Shows the activate panel, recomputes the charge, then reruns Refresh in the background with
	/// faults logged; that pass sees a matching selection and loads the balance.
	/// </summary>
	void OnSelectedDepositionChanged()
	{
		IsActivateVisible = true;
		UpdateSyncCharge();
		Refresh().HandleFaulted(LogAspect.Ui);
	}

	public void UpdateActivationSet()
	{
		UpdateSyncCharge();
		HasValidSegments = TranscriptCount > 0;
	}

	/// <summary>
	/// Recomputes counts, total duration, credit charge and the minimum top-up from the host's
	/// current requests.
	/// </summary>
	void UpdateSyncCharge()
	{
		var requests = Host.GetActivationRequests();

		TranscriptCount = requests.Count;
		SegmentCount = Host.SegmentCount;
		ProSyncDuration = requests.Select(r => r.Duration).DefaultIfEmpty().Sum();

		// the sync charges add per transcript, so the total is the sum of each one's charge
		ProSyncHours = requests.Sum(r => ProSyncPricing.CreditsForDuration(r.Duration));

		// With an empty queue there is no shortfall, so the top-up defaults to one credit.
		if (requests.Count == 0)
		{
			AddToWalletAmountMin = 1;
			AddToWalletAmount = 1;
			return;
		}

		// The minimum top-up covers the shortfall rounded up: a charge of 3.2 with a balance of
		// 1.5 gives 2. A balance of 5 gives 0, but the AddToWalletAmount setter raises the amount
		// to 1.
		AddToWalletAmountMin = Math.Max(0, (int)Math.Ceiling(ProSyncHours - WalletBalance));
		AddToWalletAmount = AddToWalletAmountMin;
	}

	ILicenseService LicenseService { get; }

	/// <summary>
	/// A change to the wallet license drops the cached wallet id and updates the masked id and
	/// IsDifferentWalletLicense.
	/// </summary>
	LicenseActivationParameters WalletLicenseParams
	{
		get => _creditLicenseParams;
		set
		{
			if (_creditLicenseParams.IsChanging(value))
			{
				_walletId = null!;
				_creditLicenseParams = value;
				var x = value.LicenseKey ?? string.Empty;
				WalletLicenseIdMasked = LicenseService.Status.Provider.MaskLicenseKey(x);
				OnPropertyChanged(nameof(IsDifferentWalletLicense));
			}
		}
	}

	LicenseActivationParameters ActiveLicenseParams
	{
		get => _activeLicenseParams;
		set
		{
			if (_activeLicenseParams.IsChanging(value))
			{
				_activeLicenseParams = value;
				var x = value.LicenseKey ?? string.Empty;
				ActiveLicenseIdMasked = LicenseService.Status.Provider.MaskLicenseKey(x);
			}
		}
	}

	public ITranscriptToolkit TranscriptToolkit { get; }
	public IProSyncStoreHost Host { get; }

	/// <summary>
	/// Changes also refresh HasEntitlements and the link caption, which both read this count.
	/// </summary>
	public int EntitlementsAvailable
	{
		get => _entitlementsAvailable;
		set
		{
			if (Notifier.SetProperty(ref _entitlementsAvailable, value))
			{
				OnPropertyChanged(nameof(EntitlementsLinkCaption));
				OnPropertyChanged(nameof(HasEntitlements));
			}
		}
	}

	public string EntitlementsLinkCaption => EntitlementsAvailable == 1 ? "Free sync available!" : "Free syncs available!";

	public string EntitlementsCaption
	{
		get => _entitlementsCaption;
		set => Notifier.SetProperty(ref _entitlementsCaption, value);
	}

	/// <summary>
	/// Every caption and Can* flag that reads the loaded state is re-raised when it changes.
	/// </summary>
	public bool HasLoadedPricing
	{
		get => _hasLoadedPricing;
		set
		{
			if (!Notifier.SetProperty(ref _hasLoadedPricing, value))
			{
				return;
			}

			OnPropertyChanged(nameof(AddToWalletPricePerCaption));
			OnPropertyChanged(nameof(AddToWalletSubtotalCaption));
			OnPropertyChanged(nameof(OnDemandPricePerCaption));
			OnPropertyChanged(nameof(OnDemandSubtotalCaption));
			OnPropertyChanged(nameof(CanActivateOnDemand));
			OnPropertyChanged(nameof(CanActivateUsingEntitlement));
			OnPropertyChanged(nameof(CanActivateUsingWallet));
			OnPropertyChanged(nameof(CanAddToWallet));
			OnPropertyChanged(nameof(HasLoadedPricing));
		}
	}

	public bool HasLoadedWalletBalance
	{
		get => _hasLoadedWalletBalance;
		set
		{
			if (!Notifier.SetProperty(ref _hasLoadedWalletBalance, value))
			{
				return;
			}

			OnPropertyChanged(nameof(WalletBalanceCaption));
			OnPropertyChanged(nameof(CanActivateUsingWallet));
			OnPropertyChanged(nameof(CanAddToWallet));
			OnPropertyChanged(nameof(HasLoadedWalletBalance));
		}
	}

	/// <summary>
	/// Compares license keys only.
	/// </summary>
	public bool IsDifferentWalletLicense => WalletLicenseParams.LicenseKey != ActiveLicenseParams.LicenseKey;

	public string ActiveLicenseIdMasked
	{
		get => _activeLicenseIdMasked;
		set => Notifier.SetProperty(ref _activeLicenseIdMasked, value);
	}

	public string WalletLicenseIdMasked
	{
		get => _creditLicenseIdMasked;
		set => Notifier.SetProperty(ref _creditLicenseIdMasked, value);
	}

	public decimal WalletBalance
	{
		get => _walletBalance;
		set
		{
			if (!Notifier.SetProperty(ref _walletBalance, value))
			{
				return;
			}

			OnPropertyChanged(nameof(CanActivateOnDemand));
			OnPropertyChanged(nameof(WalletBalanceAfterDeduct));
			OnPropertyChanged(nameof(IsWalletBalanceInsufficient));
			OnPropertyChanged(nameof(CanActivateUsingWallet));
			OnPropertyChanged(nameof(WalletBalanceCaption));
			OnPropertyChanged(nameof(WalletBalance));
		}
	}

	public string WalletBalanceCaption => HasLoadedWalletBalance ? $"{WalletBalance:N2}" : "––.––";

	/// <summary>
	/// Clamped to 1–1000. The unit price comes from the bulk tier whose QtyMin ≤ amount ≤ QtyMax,
	/// where a null QtyMax is open-ended: with tiers 1–9, 10–49 and 50+, an amount of 25 uses the
	/// 10–49 price.
	/// </summary>
	public int AddToWalletAmount
	{
		get => _addToWalletAmount;
		set
		{
			value = value.Constrain(1, 1000);

			if (!Notifier.SetProperty(ref _addToWalletAmount, value))
			{
				return;
			}

			var tier = Products.FirstOrDefault(p => p.Kind == ProductKindDto.CreditsBulk)?
				.Prices[0]?.Tiers?.FirstOrDefault(t => t.QtyMin <= value && (t.QtyMax == null || t.QtyMax >= value));

			AddToWalletPricePer = tier?.Amount ?? 10m; // fall back to default single-credit rate if pricing hasn't loaded yet

			OnPropertyChanged(nameof(IsAddToWalletInsufficient));
			OnPropertyChanged(nameof(AddToWalletSubtotalCaption));
			OnPropertyChanged(nameof(WalletBalanceAfterAdd));
			OnPropertyChanged(nameof(AddToWalletAmount));
		}
	}

	public int AddToWalletAmountMin
	{
		get => _addToWalletAmountMin;
		set
		{
			if (!Notifier.SetProperty(ref _addToWalletAmountMin, value))
			{
				return;
			}

			OnPropertyChanged(nameof(AddToWalletAmountMin));
		}
	}

	public string AddToWalletSubtotalCaption => HasLoadedPricing ?
		$"${AddToWalletPricePer * AddToWalletAmount:N2}" : "$––.––";

	public decimal AddToWalletPricePer
	{
		get => _walletPurchaseRate;
		set
		{
			if (!Notifier.SetProperty(ref _walletPurchaseRate, value))
			{
				return;
			}

			OnPropertyChanged(nameof(AddToWalletSubtotalCaption));
			OnPropertyChanged(nameof(AddToWalletPricePerCaption));
			OnPropertyChanged(nameof(AddToWalletPricePer));
		}
	}

	/// <summary>
	/// Whole-dollar prices drop the cents: 9.00 shows "$9" and 9.50 shows "$9.50".
	/// </summary>
	public string AddToWalletPricePerCaption
	{
		get
		{
			if (!HasLoadedPricing)
			{
				return "––.––";
			}

			return (AddToWalletPricePer - (int)AddToWalletPricePer) < .01m ?
				$"${AddToWalletPricePer:N0}" :
				$"${AddToWalletPricePer:N2}";
		}
	}

	public TimeSpan ProSyncDuration
	{
		get => _proSyncDuration;
		private set => Notifier.SetProperty(ref _proSyncDuration, value);
	}

	public int TranscriptCount
	{
		get => _transcriptCount;
		private set
		{
			if (Notifier.SetProperty(ref _transcriptCount, value))
			{
				OnPropertyChanged(nameof(HasMultipleTranscripts));
				OnPropertyChanged(nameof(HasActivationSet));
				OnPropertyChanged(nameof(ActivationTargetCaption));
				OnPropertyChanged(nameof(TranscriptCount));
			}
		}
	}

	public bool HasMultipleTranscripts => TranscriptCount > 1;

	public bool HasActivationSet => TranscriptCount > 0;

	public string ActivationTargetCaption => TranscriptCount > 1 ? "these transcripts" : "this transcript";

	public int SegmentCount
	{
		get => _segmentCount;
		private set => Notifier.SetProperty(ref _segmentCount, value);
	}

	public decimal ProSyncHours
	{
		get => _proSyncHours;
		set
		{
			if (!Notifier.SetProperty(ref _proSyncHours, value))
			{
				return;
			}

			OnPropertyChanged(nameof(CanActivateOnDemand));
			OnPropertyChanged(nameof(IsProSyncHoursValid));
			OnPropertyChanged(nameof(IsAddToWalletInsufficient));
			OnPropertyChanged(nameof(WalletBalanceAfterAdd));
			OnPropertyChanged(nameof(OnDemandSubtotalCaption));
			OnPropertyChanged(nameof(AddToWalletSubtotalCaption));
			OnPropertyChanged(nameof(WalletBalanceAfterDeduct));
			OnPropertyChanged(nameof(IsWalletBalanceInsufficient));
			OnPropertyChanged(nameof(CanActivateUsingWallet));
			OnPropertyChanged(nameof(CanActivateUsingEntitlement));
			OnPropertyChanged(nameof(ProSyncHoursCaption));
			OnPropertyChanged(nameof(ProSyncHours));
		}
	}

	/// <summary>
	/// A whole charge shows without decimals: 3.00 shows "3" and 3.25 shows "3.25"; a charge under
	/// 0.01 shows the placeholder.
	/// </summary>
	public string ProSyncHoursCaption
	{
		get
		{
			if (!IsProSyncHoursValid)
			{
				return "––.––";
			}

			return (ProSyncHours - (int)ProSyncHours) < .01m ?
				$"{ProSyncHours:N0}" :
				$"{ProSyncHours:N2}";
		}
	}

	public bool IsProSyncHoursValid => ProSyncHours >= .01m;

	public string OnDemandSubtotalCaption => HasLoadedPricing ?
		$"${OnDemandPricePer * ProSyncHours:N2}" : "$––.––";

	public decimal OnDemandPricePer
	{
		get => _onDemandPricePer;
		set
		{
			if (!Notifier.SetProperty(ref _onDemandPricePer, value))
			{
				return;
			}

			OnPropertyChanged(nameof(OnDemandSubtotalCaption));
			OnPropertyChanged(nameof(OnDemandPricePerCaption));
			OnPropertyChanged(nameof(OnDemandPricePer));
		}
	}

	public string OnDemandPricePerCaption => HasLoadedPricing
		? ((OnDemandPricePer - (int)OnDemandPricePer) < .01m ? $"${OnDemandPricePer:N0}" : $"${OnDemandPricePer:N2}")
		: "––.––";

	/// <summary>
	/// Each purchased credit adds one to the balance.
	/// </summary>
	public decimal WalletBalanceAfterAdd => WalletBalance + AddToWalletAmount;

	/// <summary>
	/// Shows the size of the difference in either direction: a balance of 2 against a charge of 3.5
	/// gives 1.5, and IsWalletBalanceInsufficient tells a shortfall from a remainder.
	/// </summary>
	public decimal WalletBalanceAfterDeduct => Math.Abs(WalletBalance - ProSyncHours);

	public bool IsWalletBalanceInsufficient => WalletBalance < ProSyncHours;

	public bool IsAddToWalletInsufficient => WalletBalanceAfterAdd < ProSyncHours;

	/// <summary>
	/// Requires no activation in progress, enough balance, a nonzero charge, and both pricing and
	/// balance loaded.
	/// </summary>
	public bool CanActivateUsingWallet =>
		!IsProSyncActivationPending &&
		!IsWalletBalanceInsufficient &&
		IsProSyncHoursValid &&
		HasLoadedPricing &&
		HasLoadedWalletBalance;

	/// <summary>
	/// Requires free syncs to be held and pricing loaded; the count against the queue is checked
	/// when the command runs.
	/// </summary>
	public bool CanActivateUsingEntitlement =>
		!IsProSyncActivationPending &&
		IsProSyncHoursValid &&
		HasEntitlements &&
		HasLoadedPricing;

	public bool CanAddToWallet =>
		!IsAddToWalletPurchasePending &&
		!IsWebApiUnavailable &&
		HasLoadedPricing &&
		HasLoadedWalletBalance;

	/// <summary>
	/// Blocked while any activation or on-demand purchase is in progress.
	/// </summary>
	public bool CanActivateOnDemand =>
		!IsProSyncActivationPending &&
		!IsOnDemandPurchasePending &&
		IsProSyncHoursValid &&
		HasLoadedPricing;

	/// <summary>
	/// Needs both a positive count and a held entitlement, since the count can be nonzero while the
	/// collection is empty and the reverse.
	/// </summary>
	public bool HasEntitlements => EntitlementsAvailable > 0 && !Entitlements.IsEmpty;

	public bool HasValidSegments
	{
		get => _hasValidSegments;
		set
		{
			if (!Notifier.SetProperty(ref _hasValidSegments, value))
			{
				return;
			}

			OnPropertyChanged(nameof(HasValidSegments));
		}
	}

	public string ReferenceCode
	{
		get => _referenceCode;
		set
		{
			if (!Notifier.SetProperty(ref _referenceCode, value))
			{
				return;
			}

			OnPropertyChanged(nameof(ReferenceCode));
		}
	}

	/// <summary>
	/// The three activation commands read this, so a change re-raises all of them.
	/// </summary>
	public bool IsProSyncActivationPending
	{
		get => _isProSyncActivationPending;
		set
		{
			if (Notifier.SetProperty(ref _isProSyncActivationPending, value))
			{
				OnPropertyChanged(nameof(CanActivateUsingWallet));
				OnPropertyChanged(nameof(CanActivateOnDemand));
				OnPropertyChanged(nameof(CanActivateUsingEntitlement));
				OnPropertyChanged(nameof(IsProSyncActivationPending));
			}
		}
	}

	public bool IsWebApiUnavailable
	{
		get => _isWebApiUnavailable;
		set
		{
			if (Notifier.SetProperty(ref _isWebApiUnavailable, value))
			{
				OnPropertyChanged(nameof(CanAddToWallet));
				OnPropertyChanged(nameof(IsWebApiUnavailable));
			}
		}
	}

	public string WebApiError
	{
		get => _webApiError;
		set => Notifier.SetProperty(ref _webApiError, value);
	}

	public bool IsOnDemandPurchasePending
	{
		get => _isOnDemandPurchasePending;
		set
		{
			if (Notifier.SetProperty(ref _isOnDemandPurchasePending, value))
			{
				OnPropertyChanged(nameof(CanActivateUsingEntitlement));
				OnPropertyChanged(nameof(CanActivateUsingWallet));
				OnPropertyChanged(nameof(CanActivateOnDemand));
				OnPropertyChanged(nameof(IsPurchasePending));
				OnPropertyChanged(nameof(IsOnDemandPurchasePending));
			}
		}
	}

	public bool IsAddToWalletPurchasePending
	{
		get => _isAddToWalletPurchasePending;
		set
		{
			if (Notifier.SetProperty(ref _isAddToWalletPurchasePending, value))
			{
				OnPropertyChanged(nameof(CanActivateUsingEntitlement));
				OnPropertyChanged(nameof(CanActivateUsingWallet));
				OnPropertyChanged(nameof(CanActivateOnDemand));
				OnPropertyChanged(nameof(CanAddToWallet));
				OnPropertyChanged(nameof(IsPurchasePending));
				OnPropertyChanged(nameof(IsAddToWalletPurchasePending));
			}
		}
	}

	public IntentDto? OnDemandCheckout
	{
		get => _onDemandCheckout;
		set => Notifier.SetProperty(ref _onDemandCheckout, value);
	}

	public IntentDto? AddToWalletCheckout
	{
		get => _addToWalletCheckout;
		set => Notifier.SetProperty(ref _addToWalletCheckout, value);
	}

	public bool IsPurchasePending => IsOnDemandPurchasePending || IsAddToWalletPurchasePending;

	/// <summary>
	/// Re-raises the three bool views so bound radio buttons follow the chosen method.
	/// </summary>
	public ActivationMethod ActivationType
	{
		get => _activationType;
		set
		{
			if (Notifier.SetProperty(ref _activationType, value))
			{
				OnPropertyChanged(nameof(IsActivationTypeCredits));
				OnPropertyChanged(nameof(IsActivationTypeOnDemand));
				OnPropertyChanged(nameof(IsActivationTypeEntitlement));
				OnPropertyChanged(nameof(ActivationType));
			}
		}
	}

	/// <summary>
	/// Setting false leaves ActivationType unchanged, but the change notice still lets the binding
	/// re-read the true value.
	/// </summary>
	public bool IsActivationTypeOnDemand
	{
		get => ActivationType == ActivationMethod.OnDemand;
		set
		{
			if (value)
			{
				ActivationType = ActivationMethod.OnDemand;
			}

			OnPropertyChanged(nameof(IsActivationTypeOnDemand));
		}
	}

	public bool IsActivationTypeCredits
	{
		get => ActivationType == ActivationMethod.Credits;
		set
		{
			if (value)
			{
				ActivationType = ActivationMethod.Credits;
			}

			OnPropertyChanged(nameof(IsActivationTypeCredits));
		}
	}

	public bool IsActivationTypeEntitlement
	{
		get => ActivationType == ActivationMethod.Entitlement;
		set
		{
			if (value)
			{
				ActivationType = ActivationMethod.Entitlement;
			}

			OnPropertyChanged(nameof(IsActivationTypeEntitlement));
		}
	}

	/// <summary>
	/// The three panel flags are mutually exclusive: setting one true sets the other two false,
	/// while setting one false only hides that panel.
	/// </summary>
	public bool IsAddToWalletVisible
	{
		get => _isAddToWalletVisible;
		set
		{
			if (!Notifier.SetProperty(ref _isAddToWalletVisible, value))
			{
				return;
			}

			if (value)
			{
				IsActivateVisible = false;
				IsPricingVisible = false;
			}

			OnPropertyChanged(nameof(IsAddToWalletVisible));
		}
	}

	public bool IsActivateVisible
	{
		get => _isActivateVisible;
		set
		{
			if (!Notifier.SetProperty(ref _isActivateVisible, value))
			{
				return;
			}

			if (value)
			{
				IsPricingVisible = false;
				IsAddToWalletVisible = false;
			}

			OnPropertyChanged(nameof(IsActivateVisible));
		}
	}

	public bool IsPricingVisible
	{
		get => _isPricingVisible;
		set
		{
			if (!Notifier.SetProperty(ref _isPricingVisible, value))
			{
				return;
			}

			if (value)
			{
				IsActivateVisible = false;
				IsAddToWalletVisible = false;
			}

			OnPropertyChanged(nameof(IsPricingVisible));
		}
	}

	public string BannerMessage
	{
		get => _bannerMessage;
		set
		{
			if (!Notifier.SetProperty(ref _bannerMessage, value))
			{
				return;
			}

			OnPropertyChanged(nameof(HasBannerMessage));
			OnPropertyChanged(nameof(BannerMessage));
		}
	}

	public bool HasBannerMessage => !string.IsNullOrWhiteSpace(BannerMessage);

	/// <summary>
	/// OnSelectedDepositionChanged runs before the change notice, so Refresh has started by the
	/// time bindings update.
	/// </summary>
	public Deposition? SelectedDeposition
	{
		get => _selectedDeposition;
		set
		{
			if (!Notifier.SetProperty(ref _selectedDeposition, value))
			{
				return;
			}

			OnSelectedDepositionChanged();
			OnPropertyChanged(nameof(SelectedDeposition));
		}
	}

	/// <summary>
	/// OnDemand is the default value, so it stays selected until the first balance load picks a
	/// method.
	/// </summary>
	public enum ActivationMethod
	{
		OnDemand,
		Credits,
		Entitlement
	}
}
