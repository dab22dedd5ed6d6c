using System.Collections.Generic;
using OblaRo.Web.Contracts.V1.Commerce;

namespace OblaRo.Web.Contracts.V2.Commerce;

/// <summary>One client within a bulk activation request.</summary>
/// <param name="SubjectId">
/// Client (subject) identifier, e.g. MAC address or device id.
/// </param>
/// <param name="DurationHours">Activation duration in hours.</param>
/// <param name="FeatureKind">
/// Feature kind: who owns the resulting leased feature (<c>Subject</c> or
/// <c>Organization</c>).
/// </param>
/// <param name="Claims">Optional claims recorded on the resulting JWT.</param>
/// <param name="ReferenceCode">
/// Optional client-supplied correlation token echoed back on the per-item
/// result (v1.2).
/// </param>
public sealed record BulkActivationRequestItem(
    string SubjectId,
    decimal DurationHours,
    FeatureKindDto FeatureKind,
    Dictionary<string, string> Claims,
    string? ReferenceCode = null);
