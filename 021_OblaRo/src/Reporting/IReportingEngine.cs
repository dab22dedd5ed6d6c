/*
 * Asynchronously generates reports to an output path under an execution status, and exposes the
 * output file extension.
 */
using System.Threading.Tasks;
using OblaRo.Collections;
using OblaRo.Threading;

namespace OblaRo.Reporting;

public interface IReportingEngine
{
    Task<string> Generate(IReadOnlyArray<Report> reports, string outputPath, IExecutionStatus status);
    string OutputFileExtension { get; }
}
