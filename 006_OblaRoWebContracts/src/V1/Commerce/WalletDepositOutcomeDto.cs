namespace OblaRo.Web.Contracts.V1.Commerce;

/// <summary>
/// Issued after value is added to a wallet.
/// Carries the wallet id, the recorded deposit amount and the balance after the deposit.
/// </summary>
public sealed record WalletDepositOutcomeDto(
	string WalletDepositId,
	string WalletId,
	decimal WalletDepositAmount,
	decimal WalletBalanceAfter,
	int Version = 1) : FulfillmentOutcomeDto(Version)
{
	/// <summary>
	/// Serialized kind tag for deposit outcomes; it must stay distinct from the feature activation
	/// kind name.
	/// </summary>
	public const string KindName = "wallet_deposit";
}
