/*
 * Immutable records describe a wallet entry's payment intent and its entitlement grant, each tied
 * to that entry through WalletEntryId.
 */
namespace OblaRo.Web.Contracts.V1.Commerce;

/// <summary>
/// Error defaults to null, so positional construction may leave it out.
/// </summary>
public sealed record IntentInfoDto(
    string WalletEntryId,
    string IntentId,
    string Provider,
    string? ProviderCheckoutRef,
    string? ProviderOrderRef,
    IntentStatusDto Status,
    string? Error = null);

/// <summary>Entitlement grant info.</summary>
public sealed record GrantInfoDto(
    string WalletEntryId,
    string EntitlementGrantId,
    string PolicyName,
    EntitlementPolicyTermDto PolicyTerm,
    string? RedemptionTermKey);
