using System.Text.Json.Serialization;

namespace OblaRo.Web.Contracts.V1.Catalog;

/// <summary>
/// Represents a pricing tier for a product, defining a quantity range and corresponding amount.
/// </summary>
/// <remarks>Use this type to specify tiered pricing structures where the amount depends on the quantity
/// purchased. The tier applies to quantities starting at <see cref="QtyMin"/> and, if specified, up to but not
/// including <see cref="QtyMax"/>. This type is immutable and suitable for use in pricing strategies or configuration
/// scenarios.</remarks>
/// <param name="QtyMin">The minimum quantity, inclusive, required to qualify for this pricing tier.</param>
/// <param name="QtyMax">The maximum quantity, exclusive, at which this pricing tier applies, or <see langword="null"/> if there is no
/// upper limit.</param>
/// <param name="Amount">The amount to be charged or discounted when the quantity falls within this tier. The value can be positive or
/// negative to represent charges or credits, respectively.</param>
public sealed record ProductPriceTierDto(
    decimal QtyMin,
    decimal? QtyMax,
    decimal Amount);
