namespace OblaRo.Data;

/// <summary>
/// An application-level database transaction, begun and committed through its <see cref="Source"/>.
/// </summary>
public interface ITransaction : IDisposable
{
    /// <summary>
    /// Whether the work of the transaction may be retried when the database is busy.
    /// </summary>
    bool IsRetryAllowed { get; }

    /// <summary>
    /// Whether the transaction has been committed at least once.
    /// </summary>
    bool IsAnyCommitted { get; }

    int Id { get; }

    /// <summary>
    /// The key of the user the transaction works for.
    /// </summary>
    int UserId { get; }

    ITransactionSource Source { get; }
}
