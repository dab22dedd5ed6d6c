namespace OblaRo.Data;

/// <summary>
/// What transactions are begun on, such as a database file.
/// </summary>
public interface ITransactionSource
{
    /// <summary>
    /// Names the source in messages, e.g. the database path.
    /// </summary>
    string Descriptor { get; }

    void CommitTransaction(ITransaction transaction);
}
