using System.Threading;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using OblaRo;
using OblaRo.Collections;
using OblaRo.Threading;
using OblaRo.Extensions;
using OblaRo.Models;
using OblaRo.IO;

namespace OblaRo.Data
{
    /// <summary>
    /// Defines extensions for querying database records.
    /// </summary>
    public static class DatabaseExtensions
    {
        /// <summary>
        /// Gets a collection of records.
        /// </summary>
        /// <typeparam name="TRecord">The type of records to get.</typeparam>
        /// <param name="db">The database instance.</param>
        /// <param name="txn">The transaction to use in this query.</param>
        /// <param name="source">The records source.</param>
        /// <param name="range">The range of records to get.</param>
        /// <param name="status">The status descriptor with which to report the progress.</param>
        /// <returns></returns>
        public static IReadOnlyArray<TRecord> SelectRecords<TRecord>(this IDatabase db, ITransaction txn, IRecordSource<TRecord> source, IRecordRange? range, IExecutionStatus status) where TRecord : class, IRecord
        {
            // Converts the untyped results to the record type of the source.
            return db.Select(txn, source, range, status).ToReadOnly<TRecord>();
        }

        /// <summary>
        /// Gets a collection of records.
        /// </summary>
        /// <typeparam name="TRecord">The type of records to get.</typeparam>
        /// <param name="db">The database instance.</param>
        /// <param name="txn">The transaction to use in this query.</param>
        /// <param name="source">The records source.</param>
        /// <param name="range">The range of records to get.</param>
        /// <param name="token">An optional <see cref="CancellationToken"/> instance to cancel the operation.</param>
        /// <returns></returns>
        public static IReadOnlyArray<TRecord> SelectRecords<TRecord>(this IDatabase db, ITransaction txn, IRecordSource<TRecord> source, IRecordRange? range = null, CancellationToken token = default) where TRecord : class, IRecord
        {
            return db.Select(txn, source, range, token).ToReadOnly<TRecord>();
        }

        /// <summary>
        /// Returns whether the collection contains valid total record counts from the associated healthinfo, and if so, also sets their sum.
        /// </summary>
        /// <param name="i">The health info with which to extract the information.</param>
        /// <param name="count">When this function returns, will either be the sum of the total record counts, or 0.</param>
        /// <returns>A value indicating whether the collection contains valid total record counts from the associated healthinfo.</returns>
        public static bool TryGetTotalRecordCount(this DatabaseHealthInfo i, out int count)
        {
            // Set before any early return, so count is 0 whenever the method returns false.
            count = 0;
            if (i == null || i.Tables == null) {
                return false;
            }
            // An empty table list counts as a valid total of 0. TryGetRecordCount treats the same
            // case as a failure.
            if (i.Tables.Count == 0) {
                return true;
            }
            var records = i.Tables.SelectToArray(t => t.RecordCount);
            // If any table has a null count, the whole total is unknown; no partial sum is
            // reported. For example, counts 3, 5 and null give false, while 3 and 5 give true with
            // 8.
            if (records.Any(c => !c.HasValue)) {
                return false; // ie, there were one or more empty values
            }
            // Enumerable.Sum over int is checked, so a total beyond int.MaxValue throws
            // OverflowException instead of wrapping.
            count = records.Select(c => c!.Value).Sum();
            return true;
        }

        /// <summary>
        /// Returns one entry per location in RecordSourceLocations.All. Each value is final minus
        /// initial, for example 100 - 120 = -20. The value is null when either report lacks a valid
        /// count for that location.
        /// </summary>
        public static IDictionary<RecordSourceLocation, int?> GetRecordCountDeltas(this DatabaseHealthInfo final, DatabaseHealthInfo initial)
        {
            var dict = new Dictionary<RecordSourceLocation, int?>();
            foreach (var r in RecordSourceLocations.All) {
                if (TryGetRecordCount(final, r, out var fc) && TryGetRecordCount(initial, r, out var ic)) {
                    // Add throws if RecordSourceLocations.All contains the same location twice.
                    dict.Add(r, fc - ic);
                } else {
                    dict.Add(r, null);
                }
            }
            return dict;
        }

        /// <summary>
        /// Returns whether the collection contains valid record counts for the specified location from the associated healthinfo, and if so, also sets their sum.
        /// </summary>
        /// <param name="i">The health info with which to extract the information.</param>
        /// <param name="s">The location for which to return counts.</param>
        /// <param name="count">When this function returns, will either be the sum of the record counts for the location, or 0.</param>
        /// <returns>A value indicating whether the collection contains valid record counts from the associated healthinfo.</returns>
        public static bool TryGetRecordCount(this DatabaseHealthInfo i, RecordSourceLocation s, out int count)
        {
            count = 0;
            // Unlike TryGetTotalRecordCount, an empty table list fails here, because a location
            // cannot be confirmed from no tables.
            if (i == null || i.Tables == null || i.Tables.Count == 0) {
                return false;
            }
            var records = i.Tables.Where(t => t.Source == s).SelectToArray(t => t.RecordCount);
            // A location with no matching tables fails instead of reporting 0. Any null count
            // among the matching tables also fails.
            if (records.Length == 0 || records.Any(c => !c.HasValue)) {
                return false; // ie, there were one or more empty values
            }
            count = records.Select(c => c!.Value).Sum();
            return true;
        }
    }
}
