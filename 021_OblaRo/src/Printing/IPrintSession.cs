/*
 * Holds one print session's printer, settings and indexed list of jobs; a session from
 * IPrintService.BeginSession is what Print consumes.
 */
using System.Threading.Tasks;

using OblaRo.Collections;
using OblaRo.Devices;
using OblaRo.Settings;

namespace OblaRo.Printing
{
    public interface IPrintSession
    {
        Task EditProperties();

        IPrinter Printer { get; }

        PrintSettings Settings { get; }

        IndexedList<IPrintJob> Jobs { get; }

        bool HasProperties { get; }
    }
}
