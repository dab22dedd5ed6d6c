/*
 * Wraps a connection and database transaction as an application transaction in one of two modes.
 * Whole mode uses the transaction given to the constructor for the object's lifetime. In PerWork
 * mode each outermost work scope takes a gate from enterGate; a writeable instance keeps its write
 * transaction throughout, while a read-only one opens a read transaction through beginRead when
 * that scope starts and disposes it when it ends. EnterWork, LeaveWork and the DbTransaction
 * getter share a depth count under one lock, and Dispose releases everything and raises Ended.
 */
using System;
using System.Collections.Immutable;
using System.Data;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using OblaRo.Logging;

namespace OblaRo.Data;

/// <summary>
///     Application-level transaction.
/// </summary>
public sealed class Transaction : Disposable, ITransaction, IDisposable, IWorkScopedTransaction
{
    /// <summary>
    /// Shared by all instances; NextId increments it atomically, so the first generated id is 1 and
    /// concurrent callers never get the same one.
    /// </summary>
    private static int _nextId;
    private readonly IDbConnection _connection;
    private readonly Func<IDbConnection, IDbTransaction> _beginRead;
    private readonly Func<IDisposable> _enterGate;
    private IDbTransaction _transaction;
    private IDisposable _gate;
    /// <summary>
    /// Scope opened by the DbTransaction getter when a read transaction is needed outside any work;
    /// it is only released in Dispose.
    /// </summary>
    private IDisposable _implicitWork;
    /// <summary>
    /// Number of open work scopes, touched only under _workLock; zero means no gate is held and no
    /// per-work read transaction is open.
    /// </summary>
    private int _workDepth;
    private DateTime _startTime;

    public static int NextId => Interlocked.Increment(ref _nextId);

    public Transaction(ITransactionSource source, IDbTransaction transaction, int userId, bool isWriteable, bool disallowRetries = false, int? id = null)
        : this(source, transaction.Connection, userId, isWriteable, disallowRetries, id)
    {
        _transaction = transaction;
        Guard.IsNotNull(_transaction, nameof(_transaction));
        WorkMode = TransactionWorkMode.Whole;
    }

    /// <summary>
    ///     Per-work-mode constructor. <paramref name="writeTransaction"/> is supplied
    ///     only when <paramref name="isWriteable"/>; otherwise the per-work read transaction is opened lazily by
    ///     <see cref="EnterWork"/> via <paramref name="beginRead"/>.
    /// </summary>
    internal Transaction(ITransactionSource source, IDbConnection connection, IDbTransaction writeTransaction,
        Func<IDbConnection, IDbTransaction> beginRead, Func<IDisposable> enterGate, int userId, bool isWriteable,
        bool disallowRetries = false, int? id = null)
        : this(source, connection, userId, isWriteable, disallowRetries, id)
    {
        // A writeable instance must receive its write transaction here and a read-only one must
        // receive null, since its transaction comes from beginRead.
        Guard.IsTrue(isWriteable == (writeTransaction != null), nameof(writeTransaction));
        _transaction = writeTransaction;
        _beginRead = beginRead;
        _enterGate = enterGate;
        WorkMode = TransactionWorkMode.PerWork;
    }

    private Transaction(
        ITransactionSource source,
        IDbConnection connection,
        int userId,
        bool isWriteable,
        bool disallowRetries,
        int? id)
    {
        _connection = connection;
        IsWriteable = isWriteable;
        IsRetryAllowed = !disallowRetries;
        Id = id ?? NextId;
        UserId = userId;
        Guard.IsNotNull(_connection, nameof(_connection));
        Guard.IsNotNull(source, nameof(source));
        Source = source;
        _startTime = DateTime.Now;
    }

    public override string ToString()
    {
        return $"{{{(IsWriteable ? "TX RW" : "TX R-")} {Id}}}";
    }

    private readonly object _workLock = new();

    // ITransaction
    public void OnCommit()
    {
        Guard.IsTrue(IsWriteable);
        IsAnyCommitted = true;
    }

    public IDisposable EnterWork()
    {
        // Whole mode: no work scoping.
        if (WorkMode != TransactionWorkMode.PerWork)
        {
            // A using statement accepts the null result, so callers need no mode check.
            return null;
        }

        // Monitor locks are reentrant, so the DbTransaction getter can call this while already
        // holding _workLock.
        lock (_workLock)
        {
            if (_workDepth == 0)
            {
                // First task of an outermost work: win the gate (reads) / retake the write lock (writes).
                _gate = _enterGate();

                if (!IsWriteable)
                {
                    // Read transactions open and close per outermost work.
                    try
                    {
                        _transaction = _beginRead(_connection);
                    }
                    catch
                    {
                        // Releasing the gate and leaving _workDepth unchanged lets the next
                        // EnterWork start the outermost work afresh.
                        _gate?.Dispose();
                        _gate = null;
                        throw;
                    }
                }
            }

            _workDepth++;
        }

        return new WorkScope(this);
    }

    private void LeaveWork()
    {
        lock (_workLock)
        {
            // Inner scopes only decrement; the transaction and gate are released when the
            // outermost scope closes.
            if (--_workDepth > 0)
            {
                return;
            }

            // A write transaction stays open across work scopes and is disposed only with this
            // instance.
            if (!IsWriteable)
            {
                _transaction?.Dispose();
                _transaction = null;
            }

            _gate?.Dispose();
            _gate = null;
        }
    }

    private sealed class WorkScope : IDisposable
    {
        private Transaction _owner;

        public WorkScope(Transaction owner)
        {
            _owner = owner;
        }

        public void Dispose()
        {
            // Swapping the owner for null makes a second Dispose of the same scope do nothing, so
            // the depth cannot drop twice.
            Interlocked.Exchange(ref _owner, null)?.LeaveWork();
        }
    }

    // IDisposable
    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);
        if (disposing)
        {
            // A per-work read transaction still open from an implicit work scope must not outlive us.
            _implicitWork?.Dispose();
            _implicitWork = null;
            _transaction?.Dispose();
            _transaction = null;
            // The connection belongs to this instance and is disposed after its transaction.
            _connection?.Dispose();
            _ = DateTime.Now - _startTime;
            Ended?.Invoke();
        }
    }

    /// <summary>
    /// Raised on dispose, after the database transaction was committed or rolled back.
    /// </summary>
    internal event Action Ended;

    // ITransaction
    public bool IsWriteable { get; }

    public bool IsAnyCommitted { get; private set; }

    public bool IsRetryAllowed { get; }

    public TransactionWorkMode WorkMode { get; }

    public IDbTransaction DbTransaction
    {
        get
        {
            lock (_workLock)
            {
                // A per-work read transaction requested outside of any work: open an implicit scope
                // at the access point (released on dispose).
                if (_transaction == null && WorkMode == TransactionWorkMode.PerWork && !IsWriteable)
                {
                    _implicitWork = EnterWork();
                }
                return _transaction;
            }
        }
    }

    public IDbConnection DbConnection => _connection;

    public ITransactionSource Source { get; }

    public int Id { get; }

    public int UserId { get; }
}
