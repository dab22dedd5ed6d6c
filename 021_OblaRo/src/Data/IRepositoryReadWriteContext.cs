namespace OblaRo.Data;

/// <summary>
/// A repository context that reads and writes; changes take effect when committed.
/// </summary>
public interface IRepositoryReadWriteContext : IRepositoryReadContext, IRepositoryWriteContext
{
}
