using System.Printing;
using OblaRo.Devices;
using OblaRo.Printing;

namespace OblaRo.Services;

/// <summary>
/// A print session on a Windows printer, with the print ticket its jobs print with.
/// </summary>
public interface IWindowsPrintSession : IPrintSession, IDisposable
{
    new IWindowsPrinter Printer { get; }

    PrintTicket Ticket { get; }
}
