/*
 * A single export job that runs under an execution status within its export context.
 */
using OblaRo.Threading;

namespace OblaRo.IO.Export
{
	public interface IExport
	{
		Task Export(IExecutionStatus status);
		IExportContext ExportContext { get; }
		string DisplayName { get; }
	}
}
