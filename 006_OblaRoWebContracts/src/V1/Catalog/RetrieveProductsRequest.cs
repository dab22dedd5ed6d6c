using System;
using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;

namespace OblaRo.Web.Contracts.V1.Catalog;

/// <summary>
/// Represents the set of kinds of products available in the catalog.
/// </summary>
/// <remarks>Use this type to distinguish between different product classifications, such as bulk credits and
/// on-demand credits. The enum values are suitable for filtering or categorizing products in UI lists, API responses, or
/// database queries.</remarks>
public enum ProductKindDto { CreditsBulk, CreditsOnDemand }

/// <summary>
/// Represents the set of supported currencies in the catalog.
/// </summary>
/// <remarks>Use this type to specify currency values consistently throughout the catalog and related
/// operations. The single defined value corresponds to the United States dollar (USD).</remarks>
public enum CurrencyDto { Usd }

/// <summary>
/// Represents a request to retrieve a paginated list of products, with optional filtering by kind,
/// currency, and active status.
/// </summary>
/// <remarks>If multiple filter parameters are specified, only products that match all of them are returned. If
/// no filters are provided, all products matching the default active status are included. The <see cref="Page"/> and
/// <see cref="PageSize"/> parameters should be used together to page through large result
/// collections. Typically, the <see cref="PageSize"/> will be set to a reasonable value to avoid performance issues or
/// timeouts when retrieving large amounts of data.</remarks>
/// <param name="Kind">The product kind to filter results by. If null, products of all kinds are included.</param>
/// <param name="Currency">The currency to filter results by. If null, products in any currency are included.</param>
/// <param name="Active">Specifies whether to include only active products. If true (the default), only active products are
/// returned; if false, only inactive products are returned; if null, no filtering by active status is
/// applied.</param>
/// <param name="Page">The page number to retrieve. Defaults to 1.</param>
/// <param name="PageSize">The number of items to include per page. Must be between 1 and 200. Defaults to 50.</param>
public sealed record RetrieveProductsRequest(
    ProductKindDto? Kind = null,
    CurrencyDto? Currency = null,
    bool? Active = true,
    int Page = 1,
    [Range(1, 200)]
    int PageSize = 50);
