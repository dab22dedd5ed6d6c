using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace OblaRo.Web.Contracts.V1.Commerce;

/// <summary>
/// The "kind" property picks the concrete plan type during deserialization. A new plan type needs
/// its own JsonDerivedType entry here and a matching outcome registration.
/// </summary>
[JsonPolymorphic(TypeDiscriminatorPropertyName = "kind")]
[JsonDerivedType(typeof(WalletDepositPlanDto), WalletDepositPlanDto.KindName)]
[JsonDerivedType(typeof(FeatureActivationPlanDto), FeatureActivationPlanDto.KindName)]
public abstract record FulfillmentPlanDto(int Version = 1);

/// <summary>
/// Fulfillment plan that deposits <see cref="WalletDepositAmount"/> into the
/// wallet identified by <see cref="WalletId"/>.
/// </summary>
public sealed record WalletDepositPlanDto(
    string WalletId,
    decimal WalletDepositAmount,
    int Version = 1
) : FulfillmentPlanDto(Version)
{
    /// <summary>
    /// This value travels in JSON and is reused by the outcome types, so renaming it changes the
    /// wire contract for both plans and outcomes.
    /// </summary>
    public const string KindName = "wallet_deposit";
}

/// <summary>
/// Fulfillment plan that charges <see cref="WalletChargeAmount"/> to
/// <see cref="WalletId"/> and activates <see cref="FeatureKind"/> for
/// <see cref="SubjectId"/>.
/// </summary>
public sealed record FeatureActivationPlanDto(
    string WalletId,
    decimal WalletChargeAmount,
    FeatureKindDto FeatureKind,
    string SubjectId,
    Dictionary<string, string> Claims,
    bool IsOnDemand,
    int Version = 1
) : FulfillmentPlanDto(Version)
{
    /// <summary>
    /// Shared with FeatureActivationOutcomeDto as its discriminator; it must differ from every
    /// other plan kind.
    /// </summary>
    public const string KindName = "feature_activation";
}
