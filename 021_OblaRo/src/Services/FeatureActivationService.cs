// Stand-in for OblaRo's web service activation of paid ProSync features (a billing service, not rebuilt here):
// no deposition has ProSync activated or a checkout pending, and every activation or checkout is refused.
using OblaRo.Models;
using OblaRo.Web.Contracts.V1.Commerce;
using OblaRo.Web.Contracts.V2.Commerce;

namespace OblaRo.Services;

[ServiceRegistration(CreationPolicy.Singleton, typeof(IFeatureActivationService))]
public class FeatureActivationService : IFeatureActivationService
{
    /// <summary>
    /// Each call builds a new exception. Synchronous members throw it at the call, while
    /// task-returning members return it as a faulted task, so callers see it only when they await.
    /// </summary>
    private static Exception Refused() => new InvalidOperationException("ProSync activation is not available: no billing service.");

    /// <summary>
    /// Unlike the other members, this reads the deposition: the subject id is its AutoId as text.
    /// </summary>
    public string GetFeatureActivationSubjectId(Deposition depo) => depo.AutoId.ToString();

    public FeatureActivationPlanDto GetProSyncFeatureActivationPlan(Deposition depo, bool isOnDemand, TimeSpan duration, decimal credits, string walletId)
        => throw Refused();

    public Task<decimal> ActivateProSync(Deposition depo, TimeSpan duration, decimal credits, string walletId, CancellationToken ct = default)
        => Task.FromException<decimal>(Refused());

    public BulkActivationRequestItem GetProSyncBulkActivationItem(Deposition depo, TimeSpan duration, string referenceCode) => throw Refused();

    public Task ActivateProSync(Deposition depo, FeatureActivationOutcomeDto outcome, string referenceCode = null, CancellationToken ct = default)
        => Task.FromException(Refused());

    public Task ActivateProSync(Deposition depo, string jwt, string referenceCode, CancellationToken ct = default) => Task.FromException(Refused());

    public Task RecordPendingProSyncCheckout(IReadOnlyList<Deposition> depos, IntentDto intent, string referenceCode, CancellationToken ct = default)
        => Task.FromException(Refused());

    /// <summary>
    /// Clearing succeeds with no effect, since nothing is ever recorded:
    /// RecordPendingProSyncCheckout always returns a faulted task.
    /// </summary>
    public Task ClearPendingProSyncCheckout(IReadOnlyList<Deposition> depos, CancellationToken ct = default) => Task.CompletedTask;

    public Task ActivateProSync(Deposition depo, TimeSpan duration, string walletId, string entitlementPolicyId, string referenceCode,
        CancellationToken ct = default) => Task.FromException(Refused());

    /// <summary>
    /// Every deposition reports TokenNotFound, whatever the duration.
    /// </summary>
    public Task<FeatureActivationValidationResult> IsProSyncActivated(Deposition depo, TimeSpan duration, CancellationToken ct = default)
        => Task.FromResult(new FeatureActivationValidationResult(FeatureActivationValidationError.TokenNotFound));

    /// <summary>
    /// No deposition is pending, and the intent is always null.
    /// </summary>
    public Task<(bool IsPending, IntentDto Intent)> IsProSyncActivationPending(Deposition depo) => Task.FromResult((false, (IntentDto)null));
}
