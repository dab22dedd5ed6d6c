#pragma warning disable
namespace OblaRo.Graphics.Composition;

/// <summary>Attach a new composition.</summary>
public sealed record AttachMessage(Composition Composition, AttachMode Mode) : HostMessage
{
	/// <summary>
	/// Attach and detach messages both use high priority.
	/// </summary>
	public override HostMessagePriority Priority => HostMessagePriority.High;
}

/// <summary>Detach the current composition.</summary>
public sealed record DetachMessage : HostMessage
{
	public override HostMessagePriority Priority => HostMessagePriority.High;

	/// <summary>Completed once the host worker has applied the detach, so the caller can sequence dependent work.</summary>
	public TaskCompletionSource Applied { get; init; }
}
