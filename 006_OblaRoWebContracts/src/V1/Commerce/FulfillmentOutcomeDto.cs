using System.Text.Json.Serialization;

namespace OblaRo.Web.Contracts.V1.Commerce;

/// <summary>
/// Outcome that pairs with <see cref="FulfillmentPlanDto"/>.
/// Discriminated by the same <c>kind</c> values as the plan.
/// </summary>
[JsonPolymorphic(TypeDiscriminatorPropertyName = "kind")]
[JsonDerivedType(
    typeof(WalletDepositOutcomeDto),
    WalletDepositPlanDto.KindName
)]
[JsonDerivedType(
    typeof(FeatureActivationOutcomeDto),
    FeatureActivationPlanDto.KindName
)]
public abstract record FulfillmentOutcomeDto(int Version = 1);
