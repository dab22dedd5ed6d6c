/*
 * Adapts the shared `SystemInfo` to Windows by keeping the display and adapter lists as mutable
 * observable lists that derived classes fill, and exposing them through the read-only interface
 * properties. It also creates the per-process GPU preference store on first use.
 */
#nullable enable
using OblaRo.Collections;
using OblaRo.Devices;
using OblaRo.Extensions;
using OblaRo.Logging;
using OblaRo.Spatial;
using OblaRo.Utils;
using System;
using System.Reflection.Emit;

namespace OblaRo.Services;

#region class WindowsSystemInfoBase

// NOTE - this is for UI API incompatabilities
public abstract class WindowsSystemInfoBase
	: SystemInfo
{
	#region Construction

	public WindowsSystemInfoBase(
		string hardwareFingerprint,
		Lazy<IOblaRoContext> oblaRoContext)
		: base(hardwareFingerprint, oblaRoContext)
	{
	}

	#endregion

	#region ISystemInfo

	public override IReadOnlyObservableList<IDisplay> Displays => DisplaysInternal;
	public override IReadOnlyObservableList<DisplayAdapterInfo> DisplayAdapters => DisplayAdaptersInternal;

	#endregion

	#region IWindowsSystemInfo

#pragma warning disable SA1201 // Elements should appear in the correct order
	/// <summary>
	/// Derived classes fill this list. `Displays` here and the typed `Displays` in the derived
	/// class both return this same instance.
	/// </summary>
	protected ObservableList<IWindowsDisplay> DisplaysInternal { get; }
		= new();

	protected ObservableList<DisplayAdapterInfo> DisplayAdaptersInternal { get; }
		= new();

	/// <summary>
	/// The store for the current process is created on the first read of `GpuPreferences`, not at
	/// construction.
	/// </summary>
	private readonly Lazy<WindowsGpuPreferenceStore> _gpuPreferences =
		new(WindowsGpuPreferenceStore.ForCurrentProcess);

	public override IGpuPreferenceStore GpuPreferences => _gpuPreferences.Value;

#pragma warning restore SA1201 // Elements should appear in the correct order

	#endregion
}

#endregion
