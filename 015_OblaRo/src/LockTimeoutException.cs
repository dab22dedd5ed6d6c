namespace OblaRo;

/// <summary>
/// Thrown by <see cref="TimedLocker"/> when a lock is not taken within its wait.
/// </summary>
public class LockTimeoutException : TimeoutException
{
    public LockTimeoutException(string message) : base(message)
    {
    }
}
