using OblaRo.Devices;
using OblaRo.Spatial;

namespace OblaRo.Services;

/// <summary>
/// A display that the WPF windows are placed on: its pixel bounds, working area, scale and the
/// native monitor it stands for.
/// </summary>
public interface IWpfDisplay : IDisplay
{
    /// <summary>The part of the display that windows may use, in device pixels.</summary>
    ExtentI WorkingArea { get; }

    /// <summary>The native handle of the monitor.</summary>
    nint MonitorHandle { get; }
}
