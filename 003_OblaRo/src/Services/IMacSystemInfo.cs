namespace OblaRo.Services;

using Collections;
using Devices;

/// <summary>
/// Provides information about the hardware/software running this instance. This data is read-only and will not
/// change between startup and shutdown of the application.
/// </summary>
public interface IMacSystemInfo : ISystemInfo
{
	/// <summary>
	/// The displays available.
	/// </summary>
	IReadOnlyObservableList<IMacDisplay> Displays { get; }
}
