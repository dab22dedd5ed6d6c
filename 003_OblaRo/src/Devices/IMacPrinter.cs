namespace OblaRo.Devices;

/// <summary>
/// A printer reached through the macOS print dialog.
/// </summary>
public interface IMacPrinter : IPrinter
{
}
