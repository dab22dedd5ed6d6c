using OblaRo.Web.Contracts.V1.Commerce;

namespace OblaRo.Web.Contracts.V2.Commerce;

/// <summary>
/// Per-client outcome of a bulk activation. Mirrors the wire shape returned
/// from v1.1 spend/purchase: an issued activation, a pending out-of-band
/// capture, or a per-item failure (e.g. insufficient credits).
/// </summary>
/// <param name="SubjectId">Client (subject) identifier from the request item.</param>
/// <param name="Status">Per-client outcome.</param>
/// <param name="Credits">Credits debited for this item.</param>
/// <param name="FeatureActivationId">Issued activation id. Set only on <c>Issued</c>.</param>
/// <param name="Jwt">Issued JWT. Set only on <c>Issued</c>.</param>
/// <param name="Reason">Typed failure category. Set only on <c>Failed</c>.</param>
/// <param name="Message">Human-readable explanation.</param>
public sealed record BulkActivationResultDto(
    string SubjectId,
    ActivationResultStatusDto Status,
    decimal Credits,
    string? FeatureActivationId = null,
    string? Jwt = null,
    ActivationFailureReasonDto Reason = ActivationFailureReasonDto.None,
    string? Message = null);
