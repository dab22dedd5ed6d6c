namespace OblaRo.Data;

/// <summary>
/// A unit of repository work over one transaction; disposing it ends the transaction.
/// </summary>
public interface IRepositoryContext : IRecordSourceProvider, IRecordFactory, IDisposable
{
    DatabaseAccess Access { get; }

    bool IsWriteable { get; }
}
