using System.Data;
using OblaRo.Collections;
using OblaRo.Models;
using OblaRo.Settings;
using OblaRo.Threading;

namespace OblaRo.Data;

/// <summary>
/// Provides an interface for all database access.
/// </summary>
public interface IDatabase : ITransactionSource
{
    /// <summary>
    /// Begins a new transaction.
    /// </summary>
    /// <param name="access">The database access kind.</param>
    /// <param name="disallowRetries">Optional. Disallow retying database operations within the transaction. Not
    /// really meant for general use. In certain very controlled cases, we need to know a transaction fails
    /// immediately (not after retrying). An example is benchmarking with SQLite, we want to stop as quickly as possible
    /// when the timeout value is reached.</param>
    /// <param name="userId">Optional. The user ID. Defaults to <c>null</c>, which will use the service context.</param>
    /// <param name="transactionId">Optional. The transaction ID. Defaults to <c>null</c>, which will
    /// create a new unique ID. Typically used for testing or benchmarking.</param>
    /// <returns>A transaction.</returns>
    /// <exception cref="DatabaseUnavailableException">The database is not available.</exception>
    ITransaction BeginTransaction(
        DatabaseAccess access = DatabaseAccess.Unspecified,
        bool disallowRetries = false,
        int? userId = null,
        int? transactionId = null);

    /// <summary>
    /// Begins a new transaction.
    /// </summary>
    /// <param name="access">The database access kind.</param>
    /// <param name="workMode">Specifies how work is performed.</param>
    /// <param name="disallowRetries">Optional. Disallow retying database operations within the transaction. Not
    /// really meant for general use. In certain very controlled cases, we need to know a transaction fails
    /// immediately (not after retrying). An example is benchmarking with SQLite, we want to stop as quickly as possible
    /// when the timeout value is reached.</param>
    /// <param name="userId">Optional. The user ID. Defaults to <c>null</c>, which will use the service context.</param>
    /// <param name="transactionId">Optional. The transaction ID. Defaults to <c>null</c>, which will
    /// create a new unique ID. Typically used for testing or benchmarking.</param>
    /// <returns>A transaction.</returns>
    /// <exception cref="DatabaseUnavailableException">The database is not available.</exception>
    ITransaction BeginTransaction(
        DatabaseAccess access,
        TransactionWorkMode workMode,
        bool disallowRetries = false,
        int? userId = null,
        int? transactionId = null);

    /// <summary>
    /// Gets the journal mode.
    /// </summary>
    /// <returns>A journal mode.</returns>
    DatabaseJournalMode GetJournalMode();

    /// <summary>
    /// Gets the current journalmode from the given connection.
    /// </summary>
    /// <param name="conn">The open connection.</param>
    /// <returns>A journal mode.</returns>
    DatabaseJournalMode GetJournalMode(IDbConnection conn);

    /// <summary>
    /// Sets the current journalmode from the given connection.
    /// </summary>
    /// <param name="conn">The open connection.</param>
    /// <param name="mode">The desired journal mode.</param>
    void SetJournalMode(IDbConnection conn, DatabaseJournalMode mode);

    /// <summary>
    /// Adds a text column (<c>varchar(length)</c> for SQLite) to the given table.
    /// </summary>
    /// <param name="source">The record source.</param>
    /// <param name="columnName">The column name.</param>
    /// <param name="length">The optional max length.</param>
    /// <param name="token">Optional. Cancellation token.</param>
    /// <exception cref="InvalidOperationException">The database is read-only.</exception>
    /// <exception cref="ArgumentOutOfRangeException">
    /// The <paramref name="length"/> parameter is set and not greater than zero.
    /// </exception>
    void AddTextColumn(IRecordSource source, string columnName, int? length = null, CancellationToken token = default);

    /// <summary>
    /// Adds an integer column to the given table.
    /// </summary>
    /// <param name="source">The record source.</param>
    /// <param name="columnName">The column name.</param>
    /// <param name="nullable">Whether or not nulls are allowed.</param>
    /// <param name="defaultValue">
    /// Optional. The default value. Only applies to not-nullable columns. Defaults to <c>0</c>. Specify
    /// <c>null</c> to set no default value for the column.
    /// </param>
    /// <param name="token">Optional. Cancellation token.</param>
    /// <exception cref="InvalidOperationException">The database is read-only.</exception>
    void AddIntegerColumn(
        IRecordSource source,
        string columnName,
        bool nullable,
        int? defaultValue = 0,
        CancellationToken token = default);

    /// <summary>
    /// Adds an date-time column to the given table.
    /// </summary>
    /// <param name="source">The record source.</param>
    /// <param name="columnName">The column name.</param>
    /// <param name="token">Optional. Cancellation token.</param>
    /// <exception cref="InvalidOperationException">The database is read-only.</exception>
    void AddDateTimeColumn(IRecordSource source, string columnName, CancellationToken token = default);

    /// <summary>
    /// Determines if the given column exists in the given table.
    /// </summary>
    /// <param name="source">The record source.</param>
    /// <param name="columnName">The column name.</param>
    /// <param name="token">Optional. Cancellation token.</param>
    /// <returns>A <c>bool</c> value.</returns>
    bool HasColumn(IRecordSource source, string columnName, CancellationToken token = default);

    /// <summary>
    /// Optimizes the database.
    /// </summary>
    /// <param name="options">Optimization options.</param>
    /// <param name="status">Provides a callback platform invoke to report status.</param>
    /// <exception cref="InvalidOperationException">
    /// The database is not available or<c>Status</c> is read-only<c>.</c>
    /// </exception>
    void Optimize(DatabaseOptimizationOptions options, IExecutionStatus status);

    /// <summary>
    /// Attempts to recover a database that is in an unknown state.
    /// </summary>
    /// <param name="status">Provides a callback platform invoke to report status.</param>
    void Recover(IExecutionStatus status);

    /// <summary>
    /// Gets the number of records from a source filtered on a the given range.
    /// </summary>
    /// <param name="txn">The transaction.</param>
    /// <param name="source">The source.</param>
    /// <param name="filter">Optional. A filter. Defaults to <c>null</c>.</param>
    /// <param name="token">Optional. Cancellation token.</param>
    /// <returns>The number of records.</returns>
    int Count(ITransaction txn, IRecordSource source, IRecordFilter filter = null, CancellationToken token = default);

    /// <summary>
    /// Selects records from a source base on the given range.
    /// </summary>
    /// <param name="txn">The transaction.</param>
    /// <param name="source">The source.</param>
    /// <param name="range">The range.</param>
    /// <param name="status">Provides a callback platform invoke to report status.</param>
    /// <returns>Records.</returns>
    IReadOnlyArray<IRecord> Select(ITransaction txn, IRecordSource source, IRecordRange range, IExecutionStatus status);

    /// <summary>
    /// Selects records asynchronously from a source base on the given range.
    /// </summary>
    /// <param name="txn">The transaction.</param>
    /// <param name="source">The source.</param>
    /// <param name="range">The range.</param>
    /// <param name="status">Provides a callback platform invoke to report status.</param>
    /// <returns>An async enumerator.</returns>
    IAsyncEnumerable<IRecord> SelectAsync(
        ITransaction txn,
        IRecordSource source,
        IRecordRange range,
        IExecutionStatus status);

    /// <summary>
    /// Selects records from a source base on the given range.
    /// </summary>
    /// <param name="txn">The transaction.</param>
    /// <param name="source">The source.</param>
    /// <param name="range">The range.</param>
    /// <param name="token">Optional. Cancellation token.</param>
    /// <returns>Records.</returns>
    IReadOnlyArray<IRecord> Select(ITransaction txn, IRecordSource source, IRecordRange range, CancellationToken token = default);

    /// <summary>
    /// Selects records asynchronously from a source base on the given range.
    /// </summary>
    /// <param name="txn">The transaction.</param>
    /// <param name="source">The source.</param>
    /// <param name="range">The range.</param>
    /// <param name="token">Optional. Cancellation token.</param>
    /// <returns>An async enumerator.</returns>
    IAsyncEnumerable<IRecord> SelectAsync(
        ITransaction txn,
        IRecordSource source,
        IRecordRange range,
        CancellationToken token = default);

    /// <summary>
    /// Inserts records.
    /// </summary>
    /// <param name="txn">The transaction.</param>
    /// <param name="source">The source.</param>
    /// <param name="records">The records.</param>
    /// <param name="token">Optional. Cancellation token.</param>
    /// <returns>
    /// The given records with their autoincrement primary key values set in the underying storage.
    /// </returns>
    IReadOnlyArray<IRecord> Insert(
        ITransaction txn,
        IRecordSource source,
        IReadOnlyArray<IRecord> records,
        CancellationToken token = default);

    /// <summary>
    /// Updates records.
    /// </summary>
    /// <param name="txn">The transaction.</param>
    /// <param name="source">The source.</param>
    /// <param name="records">The records.</param>
    /// <param name="token">Optional. Cancellation token.</param>
    /// <returns>
    /// The given records with their values set to current in the underying storage.
    /// </returns>
    IReadOnlyArray<IRecord> Update(
        ITransaction txn,
        IRecordSource source,
        IReadOnlyArray<IRecord> records,
        CancellationToken token = default);

    /// <summary>
    /// Deletes records.
    /// </summary>
    /// <param name="txn">The transaction.</param>
    /// <param name="source">The source.</param>
    /// <param name="primaryKeys">The primary keys</param>
    /// <param name="token">Optional. Cancellation token.</param>
    void Delete(
        ITransaction txn,
        IRecordSource source,
        IReadOnlyArray<int> primaryKeys,
        CancellationToken token = default);

    /// <summary>
    /// Selects a particular field value for the given range of records from a source. Keys are the primary keys.
    /// </summary>
    /// <typeparam name="TValue">The value type.</typeparam>
    /// <param name="txn">The transaction.</param>
    /// <param name="source">The source.</param>
    /// <param name="fieldName">The field name.</param>
    /// <param name="range">Optional. A range of records. Defaults to <c>null</c>.</param>
    /// <param name="token">Optional. Cancellation token.</param>
    /// <returns>Field values.</returns>
    Dictionary<int, TValue> SelectFieldByPrimaryKey<TValue>(
        ITransaction txn,
        IRecordSource source,
        string fieldName,
        IRecordRange? range = null,
        CancellationToken token = default);

    /// <summary>
    /// Selects the max value of the given field from a child source.
    /// </summary>
    /// <param name="txn">The transaction.</param>
    /// <param name="source">The child source.</param>
    /// <param name="fieldNameMax">Field name for the field to get the max value out of.</param>
    /// <param name="parentKeys">Keys are the parent foreign keys. Values are the parent primary keys.</param>
    /// <param name="token">Cancellation token.</param>
    public Dictionary<int, int> SelectMaxByParentKey(
        ITransaction txn,
        IChildSource source,
        string fieldNameMax,
        int[] parentKeys,
        CancellationToken token = default);

    /// <summary>
    /// Selects the count of values of the given field from a child source.
    /// </summary>
    /// <param name="txn">The transaction.</param>
    /// <param name="source">The child source.</param>
    /// <param name="parentKeys">Keys are the parent foreign keys.</param>
    /// <param name="token">Cancellation token.</param>
    public Dictionary<int, int> SelectCountByParentKey(
        ITransaction txn,
        IChildSource source,
        int[] parentKeys,
        CancellationToken token = default);

    /// <summary>
    /// Gets a value indicating whether the database is opened as read-only.
    /// </summary>
    bool IsReadOnly { get; }

    /// <summary>
    /// Gets the data expression provider.
    /// </summary>
    IDataExpressionProvider Expr { get; }
}
