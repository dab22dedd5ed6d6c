namespace OblaRo.Web.Contracts.V1.Commerce;

/// <summary>
/// Description of a ProSync feature activation as surfaced to the API layer,
/// carrying masked depo fields.
/// </summary>
public sealed record ProSyncActivationInfoDto(string WalletEntryId,
                                               string    FeatureActivationId,
                                               string    DepoNameMasked,
                                               string    DepoDateMasked,
                                               TimeSpan  DepoDuration,
                                               string    ReferenceCode,
                                               DateTimeOffset IssuedAt,
                                               bool      IsActive);
