using OblaRo.Devices;
using OblaRo.Spatial;

namespace OblaRo.Windows.Devices;

/// <summary>
///   Describes a native WPF display.
/// </summary>
public interface IWindowsDisplay : IDisplay
{
	/// <summary>
	/// Usable area of the display as an integer extent.
	/// </summary>
	ExtentI WorkingArea { get; set; }

	uint DisplayNumber { get; set; }
}
