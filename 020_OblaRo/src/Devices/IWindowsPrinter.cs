using System.Printing;

namespace OblaRo.Devices;

/// <summary>
/// A printer of the Windows print system, with the print queue it prints to.
/// </summary>
public interface IWindowsPrinter : IPrinter
{
    PrintQueue PrintQueue { get; }
}
