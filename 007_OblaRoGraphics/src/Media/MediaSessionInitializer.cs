namespace OblaRo.Graphics.Media;

/// <summary>
/// One step of a session's initialization, run in order with the others.
/// </summary>
public delegate Task MediaSessionInitializer(IMediaSessionContext context, Threading.IExecutionStatus status, CancellationToken ct);
