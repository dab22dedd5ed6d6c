using OblaRo.Services;

namespace OblaRo.Devices;

/// <summary>
/// A display of this Mac, as AppKit's NSScreen reports it.
/// </summary>
public interface IMacDisplay : IWpfDisplay
{
}
