/*
 * Kills a process by passing the retry interval and timeout to TaskHelper.InvokeWithRetries, then
 * waits 200ms; a null process returns at once.
 */
using System.Diagnostics;

namespace OblaRo.Utils;

public static class ProcessHelper
{
	public static async Task KillWithRetries(this Process? p, int retryMilliseconds = 1000, int timeoutMilliseconds = 3000)
	{        
		if (p == null) return;
		Action action = () => p.Kill();
		try
		{
			await TaskHelper.InvokeWithRetries(action, (Action<Exception>?)null, retryMilliseconds, timeoutMilliseconds, int.MaxValue);
			await Task.Delay(200);
		}
		catch (OperationCanceledException)
		{
			// timed out or cancelled by parent
		}
		catch (InvalidOperationException ex) when (ex.Message == message)
		{
			//ignore, fail silently
		}
	}

	/// <summary>
	/// Used by the exception filter, so only an InvalidOperationException with exactly this text is
	/// swallowed and others propagate.
	/// </summary>
	private const string message = "No process is associated with this object.";
}
