/*
 * Carries one failure of a work delegate to Errored handlers. Handlers answer by setting Retry and
 * RetryDelay, while the error, the retry flag and the attempt count stay fixed.
 */
using System;

namespace OblaRo.Threading;

public class WorkErrorEventArgs
:
EventArgs
{
	public WorkErrorEventArgs(Exception ex, Boolean canRetry, Int32 retryCount, Int32 retryMs = 0)
	{
		this.Error      = ex;
		this.CanRetry   = canRetry;
		this.RetryCount = retryCount;
		this.RetryDelay = TimeSpan.FromMilliseconds(retryMs);
	}

	public Boolean CanRetry { get; }
	public Int32 RetryCount { get; }
	public Exception Error { get; }
	public Boolean Retry { get; set; }
	public TimeSpan RetryDelay { get; set; }
}
