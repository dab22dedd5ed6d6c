using System.Threading.Tasks;

using OblaRo.Collections;
using OblaRo.Data;
using OblaRo.IO;
using OblaRo.Models;
using OblaRo.Services;
using OblaRo.Settings;
using OblaRo.Transcripts;
using OblaRo.Threading;

namespace OblaRo.Reporting
{
    /// <summary>
    /// Describes the context wrapper of IGenerationToolkit between the layer and a report generation tool.
    /// </summary>
    public interface IReportContext
    {
        /// <summary>
        /// Creates the specified report based on the specified data records (folders).
        /// </summary>
        /// <param name="records">The records to print as a report.</param>
        /// <param name="status">(Optional) A status to log progress to.</param>
        /// <returns>A list of report files generated.</returns>
        Task<IReadOnlyArray<string>> CreateReports(IReadOnlyArray<ICaseRecord> records, IExecutionStatus status);

        /// <summary>
        /// Determines if the specified list of record(s) are valid for generating a report.
        /// </summary>
        /// <param name="records">The records to assess.</param>
        /// <returns>True if any record is valid.</returns>
        bool HasValidRecords(IReadOnlyArray<IRecord> records);

        /// <summary>
        /// Gets the report settings.
        /// </summary>
        ReportTypeSettings Settings { get; }

        /// <summary>
        /// Gets the <see cref="IFileManager"/> instance for the context.
        /// </summary>
        IFileManager FileManager { get; }

        /// <summary>
        /// Gets the <see cref="IPaths"/> instance for the context.
        /// </summary>
        IPaths Paths { get; }

        /// <summary>
        /// Gets the <see cref="ITranscriptToolkit"/> instance for the context.
        /// </summary>
        ITranscriptToolkit TranscriptToolkit { get; }

        /// <summary>
        /// Gets the <see cref="IRepository"/> instance for the context.
        /// </summary>
        IRepository Repository { get; }

        /// <summary>
        /// Gets the <see cref="ICasePaths"/> instance for the context.
        /// </summary>
        ICasePaths CasePaths { get; }
    }
}
