/*
 * Immutable catalog records nest as a page of products, with each product carrying its prices and
 * each price its tiers.
 */
namespace OblaRo.Web.Contracts.V1.Catalog;

/// <summary>
/// The record applies no range checks to Page, PageSize or Total.
/// </summary>
public sealed record ProductsPageDto(int Page, int PageSize, int Total, IReadOnlyList<ProductDto> Items);

public sealed record ProductDto(
    string Id,
    string Name,
    string? Description,
    ProductKindDto Kind,
    bool Active,
    IReadOnlyList<ProductPriceDto> Prices);

public sealed record ProductPriceDto(
    string Id,
    ProductPriceKindDto Kind,
    CurrencyDto Currency,
    decimal Amount,
    bool Active,
    IReadOnlyList<ProductPriceTierDto> Tiers);
