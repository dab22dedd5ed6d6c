using System.Data.Common;
using System.Runtime.CompilerServices;
using OblaRo;
using OblaRo.Collections;
using OblaRo.Threading;
using OblaRo.Graphics;
using OblaRo.Net;
using OblaRo.Extensions;
using OblaRo.IO;
using OblaRo.Settings;

namespace OblaRo.Data
{
    /// <summary>
    /// Represents an options class for database optimization, including desired behavior and flags.
    /// </summary>
    public class DatabaseOptimizationOptions
    {
        /// <summary>
        /// Gets or sets the level of analysis to perform.
        /// </summary>
        public DatabaseAnalysisLimit AnalysisLimit { get; set; }

        /// <summary>
        /// Gets or sets whether the operation should be silent.
        /// </summary>
        public bool Silent { get; set; }

        /// <summary>
        /// Gets or sets whether the operation should rebuild the child record counts.
        /// </summary>
        public bool RebuildChildCounts { get; set; }

        /// <summary>
        /// Gets or sets whether the operation should purge orphaned records, such as Highlighters with invalid parentage, or invalid links.
        /// </summary>
        public bool PurgeOrphanedRecords { get; set; }

        /// <summary>
        /// Gets or sets whether the operation should purge invalid records.
        /// </summary>
        public bool PurgeInvalidRecords { get; set; }

        /// <summary>
        /// Gets or sets whether the database should be compacted.
        /// </summary>
        public bool Vacuum { get; set; }

        /// <summary>
        /// Gets a pre-built <see cref="DatabaseOptimizationOptions"/> that optimizes and checks the database in exhaustive mode.
        /// </summary>
        public static DatabaseOptimizationOptions Full(bool silent = false)
        {
            // Exhaustive preset: full analysis, child count rebuild, purging of invalid and
            // orphaned records, and compaction via Vacuum.
            return new DatabaseOptimizationOptions() {
                AnalysisLimit = DatabaseAnalysisLimit.Full,
                Silent = silent,
                RebuildChildCounts = true,
                PurgeInvalidRecords = true,
                PurgeOrphanedRecords = true,
                Vacuum = true
            };
        }

        /// <summary>
        /// Gets a pre-built <see cref="DatabaseOptimizationOptions"/> that optimizes and checks the database in non-exhaustive mode.
        /// </summary>
        public static DatabaseOptimizationOptions Quick(bool silent = false)
        {
            // Same as Full except for a quick analysis limit and no Vacuum. Records are still
            // purged and child counts are still rebuilt, so this preset can still delete records.
            return new DatabaseOptimizationOptions() {
                AnalysisLimit = DatabaseAnalysisLimit.Quick,
                Silent = silent,
                RebuildChildCounts = true,
                PurgeInvalidRecords = true,
                PurgeOrphanedRecords = true,
                Vacuum = false
            };
        }
    }
}
