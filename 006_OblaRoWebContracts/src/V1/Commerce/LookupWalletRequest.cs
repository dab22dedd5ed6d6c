/*
 * Wallet lookup request with three optional identifiers, each defaulting to null.
 */
#nullable enable

using OblaRo.Web.Contracts.Auth;

namespace OblaRo.Web.Contracts.V1.Commerce;

public sealed record LookupWalletRequest(
	LicenseKeyDto? LicenseKey = null,
	string? WalletId = null,
	string? OrgId = null);
