/*
 * Disposable scopes built on DeferredAction that group nested scopes, so disposing one also
 * disposes the scopes it holds. The order differs between them. A suspension scope runs its own
 * resume callback first and then its nested scopes. A synchronization scope disposes its nested
 * scopes first and runs its ended callback last. The locked variant only passes its unlock
 * callback through.
 */
using OblaRo.Extensions;

namespace OblaRo.Utils;

public class LockedNotifySuspensionScope : NotifySuspensionScope
{
	public LockedNotifySuspensionScope(Action unlockCallback, params NotifySuspensionScope[] suspensions) : base(unlockCallback, suspensions)
	{
	}
}

public class NotifySuspensionScope : DeferredAction
{
	private readonly NotifySuspensionScope[] _suspensions;

	public NotifySuspensionScope(params NotifySuspensionScope[] suspensions) : this(null, suspensions)
	{
	}

	public NotifySuspensionScope(Action? resumeCallback, params NotifySuspensionScope[] suspensions) : base(resumeCallback)
	{
		_suspensions = suspensions;
	}

	protected override void Dispose(bool disposing)
	{
		base.Dispose(disposing);
		if (disposing) _suspensions.DisposeEach();
	}
}

public class NotifySynchronizationScope : DeferredAction
{
	private readonly NotifySynchronizationScope[] _synchronizations;

	public NotifySynchronizationScope(params NotifySynchronizationScope[] synchronizations) : this(null, synchronizations)
	{
	}

	public NotifySynchronizationScope(Action? endedCallback, params NotifySynchronizationScope[] synchronizations) : base(endedCallback)
	{
		_synchronizations = synchronizations;
	}

	protected override void Dispose(bool disposing)
	{
		if (disposing) _synchronizations.DisposeEach();
		base.Dispose(disposing);
	}
}
