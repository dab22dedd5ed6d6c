/*
 * Exposes cancellation, percent complete and message for progress handlers by reading the wrapped
 * status on every access rather than copying values.
 */
using System.Threading;

namespace OblaRo.Threading
{
  public class ExecutionProgressEventArgs
  {
    private IExecutionStatus Status { get; }

    public ExecutionProgressEventArgs( IExecutionStatus status )
    {
      Status = status;
    }

    public bool IsCancellationRequested => Status.CancellationToken.IsCancellationRequested;

    public float PercentComplete => Status.PercentComplete;

    public string Message => Status.Message;
  }
}
