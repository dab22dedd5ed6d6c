namespace OblaRo.Web.Contracts.V1.Catalog;

/// <summary>
/// Represents the type of pricing model used for a product.
/// </summary>
/// <remarks>Use this enumeration to specify how a product's price is determined, such as tiered, per-unit, or
/// custom pricing. The selected value can affect price calculation logic and display in both UI and backend systems.
/// New pricing kinds may be added in future versions, so consumers should handle unknown values
/// accordingly.</remarks>
public enum ProductPriceKindDto { PerUnitTiered, PerUnit, Custom }
