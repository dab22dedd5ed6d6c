using System.Collections.Immutable;

namespace OblaRo.Data;

/// <summary>
/// Implements a generic read only context for the repository.
/// </summary>
internal sealed class RepositoryReadOnlyContext : RepositoryReadContextBase
{
    /// <summary>
    /// Initializes a new instance of the RepositoryReadOnlyContext class.
    /// </summary>
    /// <param name="operation">The work operation.</param>
    /// <param name="transactions">The transaction queue.</param>
    /// <param name="owner">The repository that owns this context.</param>
    public RepositoryReadOnlyContext(WorkOperation operation, TransactionQueue transactions, Repository owner)
        : base(DatabaseAccess.ReadOnly, operation, transactions, owner)
    {
    }

    /// <inheritdoc />
    protected override ExecutionToken CreateToken()
    {
        // Every token from this context comes from the shared work operation and is created with
        // false, alongside the read-only access given to the base.
        return ((WorkOperation)Operation).CreateToken(false);
    }
}
