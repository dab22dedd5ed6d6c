/*
 * Declares a two-step print flow: BeginSession takes a printer and settings and yields a session
 * asynchronously, and Print then runs that session while reporting to a status.
 */
using System.Threading.Tasks;

using OblaRo.Collections;
using OblaRo.Threading;
using OblaRo.Devices;
using OblaRo.Settings;

namespace OblaRo.Printing
{
    /// <summary>
    /// Represents services used for document printing.
    /// </summary>
    public interface IPrintService
    {
        Task<IPrintSession> BeginSession(IPrinter printer, PrintSettings settings, string jobNameDefault = null);

        Task Print(IPrintSession session, IExecutionStatus status);

        IPrintContext PrintContext { get; }
    }
}
