using OblaRo.Web.Contracts.V1.Identity;

namespace OblaRo.Web.Contracts.V1.Commerce;

/// <summary>
/// A single wallet ledger entry surfaced to the API layer, with the populated
/// kind-specific block carried alongside the shared header.
/// </summary>
public sealed record WalletEntryInfoDto(string  WalletEntryId,
                                        string  WalletId,
                                        WalletEntryKindDto Kind,
                                        decimal AmountSigned,
                                        DateTimeOffset CreatedAt,
                                        ContactInfoDto CreatedBy,
                                        ProSyncActivationInfoDto?  Activation  = null,
                                        AdjustmentInfoDto?         Adjustment  = null,
                                        IntentInfoDto?             Intent      = null,
                                        GrantInfoDto?              Grant       = null);
