namespace OblaRo.Data;

/// <summary>
/// A transaction whose database resources are held only while a unit of work runs.
/// </summary>
public interface IWorkScopedTransaction
{
    /// <summary>
    /// Enters a unit of work; disposing the result leaves it. Null when the transaction isn't
    /// scoped per work.
    /// </summary>
    IDisposable? EnterWork();
}
