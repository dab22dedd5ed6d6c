using System.Printing;
using System.Threading.Tasks;
using System.Windows;

namespace OblaRo.Services;

/// <summary>
/// The navigation service of the Windows program, with the Windows-only dialogs.
/// </summary>
public interface IWindowsNavigationService : IWpfNavigationService
{
    /// <summary>Shows the printer driver's document properties; returns <paramref name="ticket"/> itself when nothing changed.</summary>
    Task<PrintTicket> ShowPrintDocumentProperties(PrintQueue queue, PrintTicket ticket, Window owner = null);
}
