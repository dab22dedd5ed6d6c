/*
 * Exposes an MDB file as a read-only database. Each read gets its own reader from an injected
 * factory, and every row is turned into a record and filtered in memory. Count and Select are the
 * read paths; the write, column-adding and per-key aggregate members throw
 * InvalidOperationException. Transactions are placeholder objects, and committing one throws.
 */
using System.Data;
using OblaRo.Collections;
using OblaRo.Models;
using OblaRo.Settings;
using OblaRo.Threading;

namespace OblaRo.Data;

/// <summary>
/// Represents a Microsoft Access MDB database as a data source.
/// </summary>
[ServiceRegistration(CreationPolicy.PerDependency, typeof(IMdbDatabase))]
public class MdbDatabase : FileDatabase, IMdbDatabase
{
    #region Fields

    /// <summary>
    /// Called once per read to get a fresh reader, which the calling method disposes.
    /// </summary>
    private readonly Func<IMdbReader> _mdbReaderFactory;

    #endregion

    #region Constructors

    /// <summary>
    /// IsReadOnly is set to true at construction, in line with the write members below, which
    /// throw. The base receives a new MdbExpressionProvider as its expression provider.
    /// </summary>
    public MdbDatabase(string path, DatabaseSettings settings, Func<IMdbReader> mdbReaderFactory, IDataContext dataContext)
        : base(path, settings, new MdbExpressionProvider(), dataContext)
    {
        _mdbReaderFactory = mdbReaderFactory;
        IsReadOnly = true;
    }

    #endregion

    #region Methods
		
    public override bool HasColumn(IRecordSource source, string columnName, CancellationToken token)
    {
        throw new NotImplementedException();
    }

    public override void AddTextColumn(IRecordSource source, string columnName, int? length, CancellationToken token)
    {
        throw new InvalidOperationException();
    }

    public override void AddIntegerColumn(IRecordSource source, string columnName, bool nullable, int? defaultValue, CancellationToken token)
    {
        throw new InvalidOperationException();
    }

    public override void AddDateTimeColumn(IRecordSource source, string columnName, CancellationToken token)
    {
        throw new InvalidOperationException();
    }

    public override Dictionary<int, TValue> SelectFieldByPrimaryKey<TValue>(ITransaction txn, IRecordSource source, string fieldName, IRecordRange range, CancellationToken token)
    {
        throw new InvalidOperationException();
    }

    public override IReadOnlyArray<IRecord> Update(ITransaction txn, IRecordSource source, IReadOnlyArray<IRecord> records, CancellationToken token)
    {
        throw new InvalidOperationException();
    }

    public override IReadOnlyArray<IRecord> Insert(ITransaction txn, IRecordSource source, IReadOnlyArray<IRecord> records, CancellationToken token)
    {
        throw new InvalidOperationException();
    }

    public override void Delete(ITransaction txn, IRecordSource source, IReadOnlyArray<int> primaryKeys, CancellationToken token)
    {
        throw new InvalidOperationException();
    }

    public override int Count(ITransaction? txn, IRecordSource source, IRecordFilter? filter, CancellationToken token)
    {
        // Counts by stepping through every row of the table; with a filter, only the rows it
        // matches count.
        using var reader = OpenReader(source);

        int count = 0;

        // With no filter, the null-conditional call skips CreateRecord entirely and every row is
        // counted. With a filter, a row is counted unless IsMatch returns false.
        while (reader.Read())
            if (filter?.IsMatch(source.CreateRecord(reader)) != false)
                count++;

        return count;
    }

    public override IReadOnlyArray<IRecord> Select(ITransaction? txn, IRecordSource source, IRecordRange range, IExecutionStatus? status)
    {
        var records = new List<IRecord>();

        int count = records.Count;
        // A null range or a null MaxCount means no row limit.
        int maxCount = range?.MaxCount ?? int.MaxValue;

        using var reader = OpenReader(source);

        while (reader.Read())
        {
            var record = source.CreateRecord(reader);
            // Each row is built into a record before filtering, so the filter sees the same record
            // that Select returns.
            if (range?.Filter?.IsMatch(record) == false)
                continue;

            records.Add(record);
            count++;

            // A MaxCount of zero or less imposes no limit. With MaxCount 2, reading stops right
            // after the second matching row is added, and later rows are left unread.
            if (maxCount > 0 && count >= maxCount)
                break;
        }

        return records.AsReadOnlyArray();
    }

    /// <summary>
    /// No database transaction is opened; the returned object takes the given user id, or 0 when
    /// none is given, along with a new sequential id.
    /// </summary>
    public override ITransaction BeginTransaction(DatabaseAccess access = DatabaseAccess.Unspecified, bool disallowRetries = false, int? userId = null, int? transactionId = null)
    {
        return new DummyTransaction(this, userId ?? 0);
    }

    public override void CommitTransaction(ITransaction transaction)
    {
        throw new InvalidOperationException();
    }

    /// <summary>
    /// Opens the file at Path, addressing the table by the source's Location text and requesting
    /// all of the source's field names. Count and Select dispose the returned reader through using.
    /// </summary>
    private IDataReader OpenReader(IRecordSource source)
    {
        var reader = _mdbReaderFactory();
        reader.Open(Path, source.Location.ToString(), source.FieldInfo.AllFieldNames);

        return reader;
    }

    public override Dictionary<int, int> SelectMaxByParentKey(ITransaction txn, IChildSource source, string fieldNameMax, int[] parentKeys, CancellationToken token)
    {
        throw new InvalidOperationException();
    }

    public override Dictionary<int, int> SelectCountByParentKey(ITransaction txn, IChildSource source, int[] parentKeys, CancellationToken token)
    {
        throw new InvalidOperationException();
    }

    protected override IDbConnection CreateConnection(DatabaseAccess access)
    {
        throw new NotImplementedException();
    }

    public override IAsyncEnumerable<IRecord> SelectAsync(ITransaction txn, IRecordSource source, IRecordRange range, IExecutionStatus? status)
    {
        throw new NotImplementedException();
    }

    #endregion

    #region DummyTransaction
		
    /// <summary>
    /// Placeholder transaction: Dispose does nothing, retries are never allowed, and nothing is
    /// reported as committed.
    /// </summary>
    private class DummyTransaction : ITransaction
    {
        /// <summary>
        /// Each read increments the shared static counter, so the first transaction gets id 1 and
        /// each later one the next integer.
        /// </summary>
        public static int NextId => ++_nextId;

        public DummyTransaction(ITransactionSource s, int userId)
        {
            UserId = userId;
            Id = NextId;
            Source = s;
        }

        public void Dispose()
        {
        }

        public bool IsRetryAllowed => false;

        public bool IsAnyCommitted => false;

        public int Id { get; }

        public int UserId { get; }

        public ITransactionSource Source { get; }

        private static int _nextId;
    }

    #endregion
}
