/*
 * Writes table data to an output MDB file built from a template, asynchronously and with
 * cancellation.
 */
using System.Threading;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace OblaRo.Data
{
    public interface IMdbWriter
    {
        Task Write(string templateMdbPath, string outputMdbPath, IReadOnlyList<MdbTableData> tables, CancellationToken token = default);
    }
}
