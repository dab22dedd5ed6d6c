/*
 * Write side of a repository session. It inserts, updates, saves or deletes batches of records or
 * database ids, refreshes child counts for given ids, then commits. One CommitChanges overload can
 * suppress notifications and returns a PendingRepositoryNotifications.
 */
namespace OblaRo.Data;

using OblaRo.Collections;
using OblaRo.Models;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

public interface IRepositoryWriteContext :
    IRepositoryContext
{
    Task UpdateChildCounts(IReadOnlyArray<DatabaseId> ids, CancellationToken token = default);

    Task<IReadOnlyArray<IRecord>> Insert(IReadOnlyList<IRecord> records);

    Task<IReadOnlyArray<IRecord>> Update(IReadOnlyList<IRecord> records); 

    Task<IReadOnlyArray<IRecord>> Save(IReadOnlyList<IRecord> records);

    Task Delete(IReadOnlyList<IRecord> record);

    Task Delete(IReadOnlyList<DatabaseId> keys);

    Task CommitChanges();

    Task<PendingRepositoryNotifications> CommitChanges(bool suppressNotifications);
}
