using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Data;
using OblaRo;
using OblaRo.IO;
using OblaRo.Settings;
using OblaRo.Threading;
using OblaRo.Models;
using OblaRo.Collections;

namespace OblaRo.Data
{
    /// <summary>
    /// Represents a file-based database.
    /// </summary>
    public abstract class FileDatabase : FileBase, IFileDatabase
    {
        /// <summary>
        /// Gets the settings.
        /// </summary>
        protected DatabaseSettings Settings { get; }

        /// <summary>
        /// Gets the context.
        /// </summary>
        protected IDataContext DataContext { get; }

        /// <summary>
        /// Gets whether the database is read only.
        /// </summary>
        public bool IsReadOnly { get; protected set; }

        /// <summary>
        /// Falls back to an empty string when Path is null, so transaction consumers never receive
        /// a null descriptor.
        /// </summary>
        string ITransactionSource.Descriptor { get { return this.Path ?? string.Empty; } }

        /// <summary>
        /// Gets an expression provider instance for the data context.
        /// </summary>
        public IDataExpressionProvider Expr { get; }

        /// <summary>
        /// Initializes a new instance of the <see cref="FileDatabase"/> class.
        /// </summary>
        protected FileDatabase(string path, DatabaseSettings settings, IDataExpressionProvider expressions,  IDataContext dataContext)
            : base(path, dataContext.FileManager)
        {
            // The base constructor has already read dataContext.FileManager, so a null dataContext
            // throws there before any of these properties is assigned.
            this.Expr = expressions;
            this.Settings = settings;
            this.DataContext = dataContext;
        }

        #region Implementation Abstract Functions
        
        /// <summary>
        /// Counts the database records from the specified <see cref="IRecordSource"/> instance matching the specified <see cref="IRecordFilter"/> instance.
        /// </summary>
        /// <param name="txn">A <see cref="ITransaction"/> instance to perform the task in.</param>
        /// <param name="source">The <see cref="IRecordSource"/> to counted records from.</param>
        /// <param name="filter">An optional <see cref="IRecordFilter"/> instance to restrict the records to count.</param>
        /// <param name="token">An optional <see cref="CancellationToken"/> instance to that can be set to cancel the operation.</param>
        /// <returns>An <see cref="int"/> value indicating the number of matching records, or 0.</returns>
        public abstract int Count(ITransaction txn, IRecordSource source, IRecordFilter? filter = null, CancellationToken token = default);

        /// <summary>
        /// Gets a <see cref="Dictionary{TKey, TValue}"/> mapping primary keys to values of the specified field from the specified <see cref="IRecordSource"/>.
        /// </summary>
        /// <typeparam name="TValue">The expected return value type.</typeparam>
        /// <param name="txn">A <see cref="ITransaction"/> instance to perform the task in.</param>
        /// <param name="source">The <see cref="IRecordSource"/> to counted records from.</param>
        /// <param name="fieldName">The field to query.</param>
        /// <param name="range">An optional <see cref="IRecordRange"/> instance.</param>
        /// <param name="token">An optional <see cref="CancellationToken"/> instance to that can be set to cancel the operation.</param>
        public abstract Dictionary<int, TValue> SelectFieldByPrimaryKey<TValue>(ITransaction txn, IRecordSource source, string fieldName, IRecordRange? range = null, CancellationToken token = default);

        /// <summary>
        /// Gets the next highest key value used by records in the specified child <see cref="IChildSource"/> for the specified parent key(s)
        /// </summary>
        /// <param name="txn">A <see cref="ITransaction"/> instance to perform the task in.</param>
        /// <param name="source">The <see cref="IRecordSource"/> to counted records from.</param>
        /// <param name="fieldNameMax">The field to query.</param>
        /// <param name="parentKeys">An array of 0 or more parent <see cref="int"/> keys with which to narrow results.</param>
        /// <param name="token">An optional <see cref="CancellationToken"/> instance to that can be set to cancel the operation.</param>
        /// <returns>A <see cref="Dictionary{TKey, TValue}"/> mapping <see cref="int"/> parent keys to <see cref="int"/> maximum values.</returns>
        public abstract Dictionary<int, int> SelectMaxByParentKey(ITransaction txn, IChildSource source, string fieldNameMax, int[] parentKeys, CancellationToken token);

        /// <summary>
        /// Gets the number of child records in the specified child <see cref="IChildSource"/> for the specified parent key(s)
        /// </summary>
        /// <param name="txn">A <see cref="ITransaction"/> instance to perform the task in.</param>
        /// <param name="source">The <see cref="IRecordSource"/> to counted records from.</param>
        /// <param name="parentKeys">An array of 0 or more parent <see cref="int"/> keys with which to narrow results.</param>
        /// <param name="token">An optional <see cref="CancellationToken"/> instance to that can be set to cancel the operation.</param>
        /// <returns>A <see cref="Dictionary{TKey, TValue}"/> mapping <see cref="int"/> parent keys to <see cref="int"/> counts.</returns>
        public abstract Dictionary<int, int> SelectCountByParentKey(ITransaction txn, IChildSource source, int[] parentKeys, CancellationToken token = default);

        /// <summary>
        /// Runs the database optimization procedure based on the specified optimization options.
        /// </summary>
        /// <param name="options"></param>
        /// <param name="status"></param>
        public virtual void Optimize(DatabaseOptimizationOptions options, IExecutionStatus status)
        {
        }

        /// <summary>
        /// Runs the database recovery procedure.
        /// </summary>
        /// <param name="status"></param>
        public virtual void Recover(IExecutionStatus status)
        {
        }

        /// <summary>
        /// Gets database records from this database source based on the specified range options.
        /// </summary>
        /// <param name="txn">The <see cref="ITransaction"/> to get records in.</param>
        /// <param name="source">The <see cref="IRecordSource"/> to pull records from.</param>
        /// <param name="range">The <see cref="IRecordRange"/> to restrct the records.</param>
        /// <param name="status">An <see cref="IExecutionStatus"/> instance used to inform of task progress and allow for cancellation.</param>
        public abstract IReadOnlyArray<IRecord> Select(ITransaction txn, IRecordSource source, IRecordRange? range, IExecutionStatus status);

        /// <summary>
        /// Asynchronously gets an enumerable collection of database records from this database source based on the specified range options.
        /// </summary>
        /// <param name="txn">The <see cref="ITransaction"/> to get records in.</param>
        /// <param name="source">The <see cref="IRecordSource"/> to pull records from.</param>
        /// <param name="range">The <see cref="IRecordRange"/> to restrct the records.</param>
        /// <param name="status">An <see cref="IExecutionStatus"/> instance used to inform of task progress and allow for cancellation.</param>
        public abstract IAsyncEnumerable<IRecord> SelectAsync(ITransaction? txn, IRecordSource source, IRecordRange? range, IExecutionStatus status);

        /// <summary>
        /// Updates records in a database source.
        /// </summary>
        /// <param name="txn">The <see cref="ITransaction"/> to update records in.</param>
        /// <param name="source">The <see cref="IRecordSource"/> to update.</param>
        /// <param name="records">The <see cref="IReadOnlyArray{IRecord}"/> of records to update.</param>
        /// <param name="token">An optional <see cref="CancellationToken"/> instance to alert that the operation should be cancelled early.</param>
        public abstract IReadOnlyArray<IRecord> Update(ITransaction txn, IRecordSource source, IReadOnlyArray<IRecord> records, CancellationToken token = default);

        /// <summary>
        /// Inserts database records into the specified <see cref="IRecordSource"/>.
        /// </summary>
        /// <param name="txn">The database transaction.</param>
        /// <param name="source">The REcord source of the <see cref="IRecord"/> instance.</param>
        /// <param name="records">The collection of records to insert.</param>
        /// <param name="token">An optional <see cref="CancellationToken"/> instance.</param>
        public abstract IReadOnlyArray<IRecord> Insert(ITransaction txn, IRecordSource source, IReadOnlyArray<IRecord> records, CancellationToken token = default);

        /// <summary>
        /// Deletes records in a database source.
        /// </summary>
        /// <param name="txn">The <see cref="ITransaction"/> to delete records in.</param>
        /// <param name="source">The <see cref="IRecordSource"/> to delete.</param>
        /// <param name="primaryKeys">The primary keys of the records to delete.</param>
        /// <param name="token">An optional <see cref="CancellationToken"/> instance to alert that the operation should be cancelled early.</param>
        public abstract void Delete(ITransaction txn, IRecordSource source, IReadOnlyArray<int> primaryKeys, CancellationToken token = default);

        /// <summary>
        /// Creates an opens a <see cref="ITransaction"/> instance to this database.
        /// </summary>
        /// <param name="access">The desired <see cref="DatabaseAccess"/> in which to put the new instance.</param>
        /// <param name="disallowRetries">If true, retries are not allowed.</param>
        /// <param name="userId">An optional <see cref="Int32"/> user Id with which to register the transaction.</param>
        /// <param name="transactionId">An optional unique identifier to the transaction</param>
        public abstract ITransaction BeginTransaction(DatabaseAccess access = DatabaseAccess.Unspecified, bool disallowRetries = false, int? userId = null, int? transactionId = null);

        /// <summary>
        /// Finalizes and ends the specified <see cref="ITransaction"/> instance.
        /// </summary>
        /// <param name="transaction">The transaction to be committed.</param>
        public abstract void CommitTransaction(ITransaction transaction);

        #endregion

        #region Implementation Virtual Functions

        /// <summary>
        /// Gets the current SQLite journal mode, or <see cref="DatabaseJournalMode.Default"/>.
        /// </summary>
        public virtual DatabaseJournalMode GetJournalMode(IDbConnection conn) => DatabaseJournalMode.Default;

        /// <summary>
        /// Gets the current SQLite journal mode, or <see cref="DatabaseJournalMode.Default"/>.
        /// </summary>
        public DatabaseJournalMode GetJournalMode()
        {
            // Opens a dedicated read-only connection just for this query. The using block disposes
            // it even when GetJournalMode throws. The base virtual overload returns Default
            // without touching the connection, but the connection is still created and opened
            // first, so the file must be openable.
            using (var conn = this.Connect(DatabaseAccess.ReadOnly)) {
                // The value is computed before the connection is disposed, so overrides may query
                // the open connection here.
                return this.GetJournalMode(conn);
            }
        }

        /// <summary>
        /// Sets the current journal mode for this database.
        /// </summary>
        public virtual void SetJournalMode(IDbConnection conn, DatabaseJournalMode mode)
        {
        }

        /// <summary>
        /// Gets database records from this database source based on the specified range options.
        /// </summary>
        /// <param name="txn">The <see cref="ITransaction"/> to get records in.</param>
        /// <param name="source">The <see cref="IRecordSource"/> to pull records from.</param>
        /// <param name="range">The <see cref="IRecordRange"/> to restrct the records.</param>
        /// <param name="token">An optional <see cref="CancellationToken"/> instance that can be set to cancel the operation.</param>
        public IReadOnlyArray<IRecord> Select(ITransaction txn, IRecordSource source, IRecordRange? range = null, CancellationToken token = default)
        {
            // Wraps the token in an ExecutionStatus so both Select overloads share one
            // implementation. Cancelling the token is the only cancellation route through this
            // overload.
            return Select(txn, source, range, new ExecutionStatus(token));
        }

        /// <summary>
        /// Asynchronously gets an enumerable collection of database records from this database source based on the specified range options.
        /// </summary>
        /// <param name="txn">The <see cref="ITransaction"/> to get records in.</param>
        /// <param name="source">The <see cref="IRecordSource"/> to pull records from.</param>
        /// <param name="range">The <see cref="IRecordRange"/> to restrct the records.</param>
        /// <param name="token">An optional <see cref="CancellationToken"/> instance that can be set to cancel the operation.</param>
        public IAsyncEnumerable<IRecord> SelectAsync(ITransaction? txn, IRecordSource source, IRecordRange? range, CancellationToken token = default)
        {
            // The status is created at call time, but enumeration may start later. Cancelling the
            // token before enumeration begins still applies to the whole sequence.
            return SelectAsync(txn, source, range, new ExecutionStatus(token));
        }

        /// <summary>
        /// Creates and opens a <see cref="ITransaction"/> instance to this database with the specified work mode.
        /// </summary>
        /// <param name="access">The desired <see cref="DatabaseAccess"/> in which to put the new instance.</param>
        /// <param name="workMode">The <see cref="TransactionWorkMode"/> of the transaction.</param>
        /// <param name="disallowRetries">If true, retries are not allowed.</param>
        /// <param name="userId">An optional <see cref="Int32"/> user Id with which to register the transaction.</param>
        /// <param name="transactionId">An optional unique identifier used to track the transaction.</param>
        public virtual ITransaction BeginTransaction(DatabaseAccess access, TransactionWorkMode workMode, bool disallowRetries = false, int? userId = null, int? transactionId = null)
        {
            // The base implementation ignores workMode and forwards every other argument
            // explicitly. A database that needs the work mode must override this overload.
            return this.BeginTransaction(access, disallowRetries, userId, transactionId);
        }

        #endregion

        #region Connection Creation
        
        /// <summary>
        /// Opens a new connection to the database.
        /// </summary>
        /// <remarks>
        /// Callers are responsible for disposing the returned connection.
        /// </remarks>
        protected virtual IDbConnection Connect(DatabaseAccess access)
        {
            // CreateConnection returns an unopened connection; this method is where it is opened.
            // Overrides of CreateConnection should not open it themselves.
            var conn = this.CreateConnection(access);
            conn.Open();
            // Ownership passes to the caller, which must dispose the connection.
            return conn;
        }

        /// <summary>
        /// Opens a new connection to the database.
        /// </summary>
        /// <remarks>
        /// Callers are responsible for disposing the returned connection.
        /// </remarks>
        protected virtual IDbConnection Connect(DatabaseAccess access, TimeSpan? waitTimeout, bool gated = true)
        {
            // The base implementation ignores waitTimeout and gated and opens immediately. Only
            // overrides can honour a wait or a gate.
            return Connect(access);
        }

        /// <summary>
        /// Creates a new connection to the database.
        /// </summary>
        /// <remarks>
        /// Callers are responsible for disposing the returned connection.
        /// </remarks>
        protected abstract IDbConnection CreateConnection(DatabaseAccess access);

        #endregion

        #region Column Management

        /// <summary>
        /// Gets whether the underlying database has the specified column in the specified <see cref="IRecordSource"/>.
        /// </summary>
        /// <param name="source">The data source to check.</param>
        /// <param name="columnName">The name of the column.</param>
        /// <param name="token">An optional <see cref="CancellationToken"/> instance.</param>
        public abstract bool HasColumn(IRecordSource source, string columnName, CancellationToken token = default);

        /// <summary>
        /// Adds a fixed length text column to the specified <see cref="IRecordSource"/>.
        /// </summary>
        /// <param name="source">The data source to add the column to.</param>
        /// <param name="columnName">The column name.</param>
        /// <param name="length">An optional length for the text column.</param>
        /// <param name="token">An optional <see cref="CancellationToken"/> instance.</param>
        public abstract void AddTextColumn(IRecordSource source, string columnName, int? length = default, CancellationToken token = default);

        /// <summary>
        /// Adds an integer column to the specified <see cref="IRecordSource"/>.
        /// </summary>
        /// <param name="source">The data source to add the column to.</param>
        /// <param name="columnName">The column name.</param>
        /// <param name="nullable">A value indicating whether the column should be nullable.</param>
        /// <param name="defaultValue">An optional integer default value to add to the column.</param>
        /// <param name="token">An optional <see cref="CancellationToken"/> instance.</param>
        public abstract void AddIntegerColumn(IRecordSource source, string columnName, bool nullable, int? defaultValue, CancellationToken token = default);

        /// <summary>
        /// Adds an DateTime column to the specified <see cref="IRecordSource"/>.
        /// </summary>
        /// <param name="source">The data source to add the column to.</param>
        /// <param name="columnName">The column name.</param>
        /// <param name="token">An optional <see cref="CancellationToken"/> instance.</param>
        public abstract void AddDateTimeColumn(IRecordSource source, string columnName, CancellationToken token = default);

        #endregion

    }
}
