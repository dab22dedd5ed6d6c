/*
 * Entry point to a repository. It opens read or read-write contexts, creates record sources by
 * location name, starts and stops a transaction queue, and reports pending write transactions, a
 * change messenger and the current user. It is also a record factory and record source provider,
 * raises notifications and property changes, and is disposed asynchronously.
 */
namespace OblaRo.Data;

using OblaRo;
using OblaRo.Data;
using OblaRo.Messaging;
using OblaRo.Models;
using System;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;

public interface IRepository :
    IRecordFactory,
    IAsyncDisposable,
    IRecordSourceProvider,
    INotify,
    INotifyPropertyChanged
{
    Task StartTransactionQueue();

    Task StopTransactionQueue();

    Task<IRepositoryReadContext> OpenRead(CancellationToken token = default);

    Task<IRepositoryReadContext> OpenRead(bool disallowRetries, CancellationToken token = default);

    /// <param name="options">
    /// Specify as much detail as possible. Do not specify \c writableContext or \c
    /// backupAware, as these will be set automatically.
    /// </param>
    Task<IRepositoryReadContext> OpenRead(RepositoryOpenOptions options, CancellationToken token = default);

    Task<IRepositoryReadWriteContext> OpenReadWrite(CancellationToken token = default);

    RecordSource<TRecord> CreateRecordSource<TRecord>(string locationName)
        where TRecord : class, IRecord;

    Task<bool> CheckAvailability();

    bool HasPendingWriteTransactions { get; }

    int PendingWriteTransactionCount { get; }

    IChangeMessenger DataMessenger { get; }

    User User { get; }
}
