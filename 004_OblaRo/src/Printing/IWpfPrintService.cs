namespace OblaRo.Printing;

/// <summary>
/// The print service of the WPF programs, which draws the pages with WPF visuals.
/// </summary>
public interface IWpfPrintService : IPrintService
{
}
