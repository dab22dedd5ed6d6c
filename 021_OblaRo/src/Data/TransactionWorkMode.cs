namespace OblaRo.Data;

/// <summary>
/// How a transaction holds its database transaction.
/// </summary>
public enum TransactionWorkMode
{
    /// <summary>The database decides (a whole transaction).</summary>
    Deferred,

    /// <summary>One database transaction for the life of the transaction.</summary>
    Whole,

    /// <summary>Reads open a database transaction per unit of work; writes hold one between works.</summary>
    PerWork,
}
