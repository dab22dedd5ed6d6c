using System;

namespace OblaRo.Services;

/// <summary>
/// A wallet capability token cached by the client. We receive a short opaque bearer token
/// and present it on every wallet call.
/// </summary>
/// <param name="WalletId">Opaque per-install identifier (echoed on every call).</param>
/// <param name="Token">Opaque bearer token.</param>
/// <param name="ExpiresAt">Server-reported expiry; refresh slightly before this.</param>
public sealed record WalletCapability(string WalletId, string Token, DateTimeOffset ExpiresAt)
{
    /// <summary>Tokens are refreshed when they are within this margin of expiry.</summary>
    public static readonly TimeSpan RefreshMargin = TimeSpan.FromMinutes(1);

    /// <summary>True if the token is still safe to use now (with refresh margin).</summary>
    public bool IsFresh(DateTimeOffset now) => now < ExpiresAt - RefreshMargin;
}
