using System.Threading.Tasks;
using OblaRo.Threading;

namespace OblaRo.IO.Export;

/// <summary>
/// Lets callers start an export without passing an ExecutionStatus.
/// </summary>
public static class ExportExtensions
{
	/// <summary>Executes the export with <see cref="ExecutionStatus.None"/>.</summary>
	/// <param name="export">The process to execute.</param>
	/// <returns>The <see cref="Task"/> representing the execution.</returns>
	public static Task Export(this IExport export) => export.Export(ExecutionStatus.None);
}
