namespace OblaRo.Printing;

using Devices;

/// <summary>
/// A print session.
/// </summary>
public interface IMacPrintSession : IPrintSession, IDisposable
{
	/// <summary>
	/// The associated printer.
	/// </summary>
	IMacPrinter Printer { get; }
}
