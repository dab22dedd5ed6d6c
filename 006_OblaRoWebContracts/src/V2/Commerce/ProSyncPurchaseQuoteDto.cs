/*
 * Describes one priced purchase option: product, price and tier identifiers, a credit amount, the
 * price per credit, a subtotal and a currency code.
 */
namespace OblaRo.Web.Contracts.V2.Commerce;

public sealed record ProSyncPurchaseQuoteDto(
    string ProductId,
    string ProductPriceId,
    string ProductPriceTierId,
    decimal Credits,
    decimal PricePerCredit,
    decimal Subtotal,
    string Currency);
