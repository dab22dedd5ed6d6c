namespace OblaRo.Graphics.Composition;

using OblaRo.Graphics.Media;

/// <summary>
/// Periodic housekeeping: hand the <paramref name="Stale"/> sessions to the host so
/// it can retire them on its keep-alive timer.
/// </summary>
public sealed record RetireStaleSessionsMessage(StaleSessions Stale) : HostMessage
{
    /// <summary>
    /// Overrides the base priority so stale sessions are handed to the host ahead of lower-priority
    /// messages.
    /// </summary>
    public override HostMessagePriority Priority => HostMessagePriority.High;
}
