using OblaRo.Models;

namespace OblaRo.Services;

/// <summary>
/// Result of an activate → run → bill exchange with the cloud relay.
/// </summary>
/// <param name="Deposition">The case deposition the run was activated for.</param>
/// <param name="Succeeded">True when the exchange succeeded.</param>
/// <param name="Credits">The credit amount billed.</param>
/// <param name="Message">Status text suitable for surfacing in the UI.</param>
public sealed record ProSyncActivationResult(Deposition Deposition, bool Succeeded, decimal Credits, string? Message = null);
