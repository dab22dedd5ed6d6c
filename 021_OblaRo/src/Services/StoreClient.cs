// Stand-in for OblaRo's store (catalog, credit wallet and checkout of ProSync credits; a billing service, not rebuilt here):
// no wallet is found and every lookup, quote, spend or checkout is refused, so nothing is ever paid for.
using OblaRo.Licensing;
using OblaRo.Web.Contracts.V1.Catalog;
using OblaRo.Web.Contracts.V1.Commerce;
using OblaRo.Web.Contracts.V2.Commerce;

namespace OblaRo.Services;

[ServiceRegistration(CreationPolicy.Singleton, typeof(IStoreClient))]
public class StoreClient : IStoreClient
{
    /// <summary>
    /// Builds a fresh faulted task per call, so the exception surfaces when the caller awaits, not
    /// when it calls. Every member except HasAuthScope returns one.
    /// </summary>
    private static Task<T> Refused<T>() => Task.FromException<T>(new InvalidOperationException("The store is not available: no billing service."));

    public Task<ProductsPageDto> GetProductsAsync(CancellationToken ct = default) => Refused<ProductsPageDto>();

    /// <summary>
    /// Both wallet lookups fault, so no wallet id is ever obtained for the balance, spend and
    /// checkout calls, which fault as well.
    /// </summary>
    public Task<string> GetWalletId(LicenseActivationParameters act, CancellationToken ct = default) => Refused<string>();

    public Task<decimal> GetWalletBalance(string walletId, CancellationToken ct = default) => Refused<decimal>();

    public Task<decimal> AdjustWalletBalance(decimal adjustment, string walletId, CancellationToken ct = default) => Refused<decimal>();

    public Task<IntentDto> BeginCheckout(ProductDto product, ProductPriceDto price, decimal subtotal, int quantity, FulfillmentPlanDto fulfillment,
        CancellationToken ct = default) => Refused<IntentDto>();

    /// <summary>
    /// The timeout and token are not read; the task faults at once instead of waiting.
    /// </summary>
    public Task<(FulfillmentOutcomeDto, decimal)> GetCheckoutResult(string intentId, TimeSpan? timeout = null, CancellationToken ct = default)
        => Refused<(FulfillmentOutcomeDto, decimal)>();

    public Task<EntitlementsPageV2Dto> GetEntitlements(string walletId, CancellationToken ct = default) => Refused<EntitlementsPageV2Dto>();

    /// <summary>
    /// This is the one member that completes successfully: it reports false for any scope.
    /// </summary>
    public Task<bool> HasAuthScope(string scope, CancellationToken ct = default) => Task.FromResult(false);

    public Task<string> LookupWalletV2(LicenseActivationParameters act, CancellationToken ct = default) => Refused<string>();

    /// <summary>
    /// Quoting faults whether or not top-up credits are given.
    /// </summary>
    public Task<ProSyncQuoteResponse> QuoteProSync(IReadOnlyList<ProSyncQuoteItemRequest> items, decimal? topUpCredits = null, CancellationToken ct = default)
        => Refused<ProSyncQuoteResponse>();

    public Task<BulkActivationResponse> BulkSpend(string walletId, IReadOnlyList<BulkActivationRequestItem> activations, CancellationToken ct = default)
        => Refused<BulkActivationResponse>();

    public Task<IntentDto> BeginBulkCheckout(string walletId, ProSyncPurchaseQuoteDto quote, IReadOnlyList<BulkActivationRequestItem> activations,
        CancellationToken ct = default) => Refused<IntentDto>();

    public Task<BulkIntentResultDto> GetBulkCheckoutResult(string intentId, TimeSpan? timeout = null, CancellationToken ct = default)
        => Refused<BulkIntentResultDto>();
}
