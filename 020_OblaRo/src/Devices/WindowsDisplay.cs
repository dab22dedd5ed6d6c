#nullable enable
using System.Runtime.InteropServices;
using OblaRo.Collections;
using OblaRo.Services;
using OblaRo.Spatial;
using OblaRo.Win32;
using OblaRo.Windows.Devices;

namespace OblaRo.Devices;

/// <summary>
/// A monitor of this computer, as user32 reports it. The list is read once and kept until
/// <see cref="Invalidate"/>. Bounds and working area are in device pixels; the DPI scale is the
/// monitor's effective DPI over 96, so 144 DPI gives 1.5.
/// </summary>
public class WindowsDisplay : Display, IWindowsDisplay, IWpfDisplay
{
	#region Fields
	private static readonly object _lock = new();
	private static IReadOnlyArray<WindowsDisplay>? _all;
	private ExtentI _workingArea;
	private uint _displayNumber;
	#endregion

	#region Constructors
	public WindowsDisplay(nint monitorHandle, string deviceName, ExtentI pixelBounds, ExtentI workingArea, Vector dpiScale, bool isPrimary)
	{
		MonitorHandle = monitorHandle;
		// "\\.\DISPLAY2" is display number 2.
		_ = uint.TryParse(deviceName.TrimStart('\\', '.').Replace("DISPLAY", "", StringComparison.OrdinalIgnoreCase), out _displayNumber);
		Name = _displayNumber > 0 ? $"Display {_displayNumber}" : deviceName;
		PixelBounds = pixelBounds;
		_workingArea = workingArea;
		DpiScale = dpiScale;
		IsPrimary = isPrimary;
	}
	#endregion

	#region Implementation of IWindowsDisplay and IWpfDisplay
	public ExtentI WorkingArea { get => _workingArea; set => SetProperty(ref _workingArea, value); }
	public uint DisplayNumber { get => _displayNumber; set => SetProperty(ref _displayNumber, value); }
	public nint MonitorHandle { get; }
	#endregion

	#region API
	/// <summary>The monitors, read from user32 on first use after <see cref="Invalidate"/>.</summary>
	public static IReadOnlyArray<WindowsDisplay> AllDisplays
	{
		get
		{
			lock (_lock)
				return _all ??= ReadMonitors();
		}
	}

	/// <summary>Drops the kept list, so the next <see cref="AllDisplays"/> reads the monitors again.</summary>
	public static void Invalidate()
	{
		lock (_lock)
			_all = null;
	}
	#endregion

	#region Native
	private static IReadOnlyArray<WindowsDisplay> ReadMonitors()
	{
		var result = new List<WindowsDisplay>();
		MonitorEnumProc callback = (monitor, _, _, _) =>
		{
			var info = new MonitorInfoEx { Size = Marshal.SizeOf<MonitorInfoEx>() };

			if (!GetMonitorInfo(monitor, ref info))
				return true;

			// A monitor whose DPI can't be read is taken at 96 DPI.
			var scale = GetDpiForMonitor(monitor, 0, out var dpiX, out var dpiY) == 0
				? new Vector(dpiX / 96f, dpiY / 96f)
				: new Vector(1f);

			result.Add(new WindowsDisplay(monitor, info.Device, ToExtent(info.Monitor), ToExtent(info.Work), scale, (info.Flags & MonitorInfoPrimary) != 0));
			return true;
		};

		EnumDisplayMonitors(0, 0, callback, 0);
		GC.KeepAlive(callback);

		return new ReadOnlyArray<WindowsDisplay>(result.ToArray(), true);
	}

	private static ExtentI ToExtent(User32.Rect r) => new(r.Left, r.Top, r.Right - r.Left, r.Bottom - r.Top);

	private const uint MonitorInfoPrimary = 1;

	private delegate bool MonitorEnumProc(nint monitor, nint hdc, nint rect, nint data);

	[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
	private struct MonitorInfoEx
	{
		public int Size;
		public User32.Rect Monitor;
		public User32.Rect Work;
		public uint Flags;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
		public string Device;
	}

	[DllImport("user32.dll")]
	[return: MarshalAs(UnmanagedType.Bool)]
	private static extern bool EnumDisplayMonitors(nint hdc, nint clip, MonitorEnumProc callback, nint data);

	[DllImport("user32.dll", CharSet = CharSet.Unicode, EntryPoint = "GetMonitorInfoW")]
	[return: MarshalAs(UnmanagedType.Bool)]
	private static extern bool GetMonitorInfo(nint monitor, ref MonitorInfoEx info);

	[DllImport("shcore.dll")]
	private static extern int GetDpiForMonitor(nint monitor, int dpiType, out uint dpiX, out uint dpiY);
	#endregion
}
