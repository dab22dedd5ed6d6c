using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Threading.Tasks;

using OblaRo.Collections;
using OblaRo.Logging;
using OblaRo.Models;
using OblaRo.Commands;
using OblaRo.Data;

namespace OblaRo.Services
{
    /// <summary>
    /// Describes a logger of the activity within a case.
    /// </summary>
    public interface ICaseActivityLogger
    {
        /// <summary>
        /// Logs the execution of a command.
        /// </summary>
        /// <param name="command">The executed command.</param>
        /// <param name="executeBeginTimeUtc">The UTC time at which the execution began.</param>
        Task LogCommandExecution(ICommandBase command, DateTime executeBeginTimeUtc);

        /// <summary>
        /// Logs a change to the specified records.
        /// </summary>
        /// <param name="records">The changed records.</param>
        /// <param name="operation">The operation applied to the records.</param>
        Task LogRecordChange(IReadOnlyList<IRecord> records, RecordSourceOperation operation);

        /// <summary>
        /// Logs a change to the specified records within an existing transaction.
        /// </summary>
        /// <param name="records">The changed records.</param>
        /// <param name="operation">The operation applied to the records.</param>
        /// <param name="database">The case database to log to.</param>
        /// <param name="txn">The transaction to log within.</param>
        void LogRecordChange(IReadOnlyList<IRecord> records, RecordSourceOperation operation, ICaseDatabase database, ITransaction txn);

        /// <summary>
        /// Logs a change to the logged aspects of the case activity log.
        /// </summary>
        /// <param name="oldAspects">The previous aspects.</param>
        /// <param name="newAspects">The new aspects.</param>
        Task LogCaseActivityLogAspectsChange(IReadOnlyList<LogAspect> oldAspects, IReadOnlyList<LogAspect> newAspects);
    }

    /// <summary>
    /// provide a type to abstract away operations on a script so that it does not change
    /// disposition while some other operation is on going.
    /// </summary>
    public interface ICaseContext : IDisposable
    {
        /// <summary>
        /// Gets a <see cref="MediaRegistrar"/> instace for the case.
        /// </summary>
        IMediaRegistrar MediaRegistrar { get; }

        /// <summary>
        /// Gets the <see cref="Repository"/> for the case.
        /// </summary>
        IRepository Repository { get; }

        /// <summary>
        /// Gets the <see cref="PathManager"/> for the case.
        /// </summary>
        ICasePaths CasePaths { get; }

        /// <summary>
        /// Gets the <see cref="ActivityLogger"/> for the case.
        /// </summary>
        ICaseActivityLogger ActivityLogger { get; }

        /// <summary>
        /// Gets the properties of the case.
        /// </summary>
        CaseProperties CaseProperties { get; }

        /// <summary>
        /// Gets the current user (case instance).
        /// </summary>
        User User { get; }

        /// <summary>
        /// Gets the case name.
        /// </summary>
        string CaseName { get; }

        /// <summary>
        /// Gets a value indicating whether the case is open exposing a valid <see cref="ICaseContext"/> instance.
        /// </summary>
        bool IsOpen { get; }
    }

    /// <summary>
    /// Describes a type to abstract away operations on a script.
    /// </summary>
    /// <remarks>
    /// This type is outdated since we do not allow the case to be closed in-situ.
    /// </remarks>
    public interface ICaseContextSource
    {
        /// <summary>
        /// Attempts to retrieve a case context.
        /// </summary>
        /// <param name="caseContext">The retrieved case context or null.</param>
        /// <returns>True if the case is available (not being closed or currently changing state).</returns>
        bool TryHold([NotNullWhen(true)] out ICaseContext caseContext);
    }
}
