namespace OblaRo.Web
{
	using System;
	using System.Threading;
	using System.Threading.Tasks;

	using OblaRo.Licensing;
	using OblaRo.Web.Contracts.V1.Catalog;
	using OblaRo.Web.Contracts.V1.Commerce;
	using OblaRo.Web.Contracts.V2.Commerce;

	/// <summary>
	/// Checkout is two steps: BeginCheckout or BeginBulkCheckout returns an intent, whose id is
	/// then passed to GetCheckoutResult or GetBulkCheckoutResult until a result arrives. Calls that
	/// move money or licenses (RedeemEntitlement, BulkSpend, BeginBulkCheckout) take an idempotency
	/// key, so a retry of the same operation should reuse its key rather than make a new one. The
	/// v2 wallet calls also need a wallet token next to the wallet id. Balances and amounts are
	/// decimal, so currency values stay exact. Several methods return nullable results, and callers
	/// must handle null. Every cancellation token is optional.
	/// </summary>
	public interface IWebApiClient
	{
		/// <summary>Begin a v1 purchase saga (at client discretion, for non-Wallet flows).</summary>
		/// <param name="product">Product data transfer object.</param>
		/// <param name="price">Product price data transfer object.</param>
		/// <param name="subtotal">Subtotal for the new transaction.</param>
		/// <param name="quantity">Number of items being purchased.</param>
		/// <param name="fulfillment">Fulfillment plan for the transaction.</param>
		/// <param name="ct">A cancellation token, possibly default or none.</param>
		/// <returns>An awaitable task; <see cref="IntentDto"/> on success.</returns>
		Task<IntentDto> BeginCheckout(
			ProductDto product,
			ProductPriceDto price,
			decimal subtotal,
			int quantity,
			FulfillmentPlanDto fulfillment,
			CancellationToken ct = default);

		/// <summary>Coalesced long-poll to pick up the result of a pending v1 checkout saga.</summary>
		Task<IntentResultDto?> GetCheckoutResult(
			string intentId,
			TimeSpan? timeout = null,
			CancellationToken ct = default);

		/// <summary>Send a v1 wallet spend.</summary>
		Task<FulfillmentOutcomeDto> Spend(FulfillmentPlanDto fulfillment, CancellationToken ct = default);

		/// <summary>Activate a single entitlement policy onto a bulk license.</summary>
		Task<RedeemEntitlementV2Response> RedeemEntitlement(
			string walletId,
			string entitlementPolicyId,
			BulkActivationRequestItem activation,
			string walletToken,
			string idempotencyKey,
			CancellationToken ct = default);

		/// <summary>List the active product catalog.</summary>
		Task<ProductsPageDto?> GetProductsAsync(CancellationToken ct = default);

		/// <summary>Resolve a wallet id by license key (v1 lookup).</summary>
		Task<string?> GetWalletId(
			LicenseActivationParameters act,
			CancellationToken ct = default);

		/// <summary>Read a wallet balance.</summary>
		Task<decimal> GetWalletBalance(string walletId, CancellationToken ct = default);

		/// <summary>Adjust a wallet balance (v1).</summary>
		Task<decimal> AdjustWalletBalance(
			decimal adjustment,
			string walletId,
			CancellationToken ct = default);

		/// <summary>List a wallet's entitlements (v2, wallet-token gated).</summary>
		Task<EntitlementsPageV2Dto?> GetEntitlements(
			string walletId,
			string walletToken,
			CancellationToken ct = default);

		/// <summary>Obtain an auth token.</summary>
		Task<string?> GetAuthToken(CancellationToken ct = default);

		/// <summary>Resolve a wallet by license key (v2).</summary>
		Task<LookupWalletV2Response?> LookupWalletV2(
			LicenseActivationParameters act,
			CancellationToken ct = default);

		/// <summary>Read-only Pro Sync quote.</summary>
		Task<ProSyncQuoteResponse?> QuoteProSync(
			ProSyncQuoteRequest request,
			CancellationToken ct = default);

		/// <summary>Multi-activation bulk spend.</summary>
		Task<BulkActivationResponse?> BulkSpend(
			BulkSpendRequest request,
			string walletToken,
			string idempotencyKey,
			CancellationToken ct = default);

		/// <summary>Begin a bulk purchase intent saga.</summary>
		Task<IntentDto?> BeginBulkCheckout(
			BulkPurchaseRequest request,
			string walletToken,
			string idempotencyKey,
			CancellationToken ct = default);

		/// <summary>Poll for the result of a pending bulk checkout saga.</summary>
		Task<BulkIntentResultDto?> GetBulkCheckoutResult(
			string intentId,
			TimeSpan? timeout = null,
			CancellationToken ct = default);

	}
}
