namespace OblaRo.Web.Contracts.V1.Commerce;

/// <summary>
/// Feature activation issued by fulfillment: carries the <see cref="Jwt"/>, the wallet
/// charge and the wallet balance after the charge.
/// </summary>
public sealed record FeatureActivationOutcomeDto(
	string FeatureActivationId,
	string Jwt,
	string WalletId,
	decimal WalletChargeAmount,
	decimal WalletBalanceAfter,
	int Version = 1) : FulfillmentOutcomeDto(Version)
{
	/// <summary>
	/// Serialized value naming this outcome kind; renaming it changes the wire contract that
	/// clients match against.
	/// </summary>
	public const string KindName = "feature_activation";
}
