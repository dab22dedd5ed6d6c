/*
 * Collects Windows machine facts (processor cores, memory, GPU rendering tier, platform name,
 * default browser, make and model, displays, display adapters and printers) through Win32 calls,
 * the registry, WMI, WPF and Windows Forms, and publishes them through properties and lists kept
 * by the base classes. `Globals.SuppressSystemInfo` short-circuits most probes, which then keep or
 * fall back to default values. `Refresh` runs on the main-thread dispatcher: it drops cached
 * audio, display and printer data, runs the base refresh and then reloads make and model. WMI
 * lookups go through `QueryWmiAsync`, which gives up after a timeout, and most callers swallow
 * that failure.
 */
#nullable enable
using Humanizer;
using OblaRo.Collections;
using OblaRo.Devices;
using OblaRo.Extensions;
using OblaRo.Logging;
using OblaRo.Printing;
using OblaRo.Spatial;
using OblaRo.Threading;
using OblaRo.Utils;
using OblaRo.Win32;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Management;
using System.Printing;
using System.Reflection.Emit;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using WindowsForms = System.Windows.Forms;
using WpfMediaCore = System.Windows.Media;
using WpfMediaInterop = System.Windows.Interop;
using IOPath = System.IO.Path;

namespace OblaRo.Services;

/*
 

 https://docs.microsoft.com/en-us/dotnet/framework/winforms/advanced/how-to-detect-screen-settings-changes?view=netframework-4.8

  */

[ServiceRegistration(CreationPolicy.Singleton, typeof(IWindowsSystemInfo), typeof(ISystemInfo))]
public class WindowsSystemInfo
	: WindowsSystemInfoBase, IWindowsSystemInfo, ISystemInfo
{
	/// <summary>
	/// The hardware fingerprint is computed by a static helper because it must exist before the
	/// base constructor runs; the two injected services are only stored here.
	/// </summary>
	public WindowsSystemInfo(
		Func<PrintQueue, bool, IWindowsPrinter> printerFactory,
		Lazy<IPrintContext> printContext,
		Lazy<IOblaRoContext> oblaRoContext)
		: base(GenerateHardwareFingerprint(), oblaRoContext)
	{
		_printContext = printContext;
		_printerFactory = printerFactory;
	}


	#region RefreshProcessor

	/// <summary>
	/// Counts physical cores by walking the variable-length records from
	/// `GetLogicalProcessorInformationEx`. When probing is suppressed, the base implementation
	/// decides the values instead.
	/// </summary>
	public override void RefreshProcessor()
	{
		if (Globals.SuppressSystemInfo)
		{
			base.RefreshProcessor();
			return;
		}

		int physicalCoreCount = 0;

		var returnLength = 0;
		var relationshipType = Kernel32.LOGICAL_PROCESSOR_RELATIONSHIP.RelationAll;

		// A first call with a null buffer is a size query: it is expected to fail and write the
		// required byte count into `returnLength`.
		Kernel32.GetLogicalProcessorInformationEx(relationshipType, 0, ref returnLength);
		var error = Marshal.GetLastWin32Error();
		// A successful size query, or one that reports no length, means the buffer cannot be
		// sized, so this throws rather than allocating nothing.
		if (returnLength == 0 || error == 0)
		{
			throw new Win32Exception(error == 0 ? 87 : error); // 87 == ERROR_INVALID_PARAMETER
		}

		var infoPtr = Marshal.AllocHGlobal(returnLength);
		try
		{
			if (!Kernel32.GetLogicalProcessorInformationEx(relationshipType, infoPtr, ref returnLength))
			{
				throw new Win32Exception(Marshal.GetLastWin32Error());
			}

			var current = infoPtr;
			// Records differ in size, so the walk is bounded by the byte count the second call
			// wrote back, not by a record count.
			var end = infoPtr + returnLength;

			while (current.ToInt64() < end.ToInt64())
			{
				var info = Marshal.PtrToStructure<Kernel32.SYSTEM_LOGICAL_PROCESSOR_INFORMATION_EX>(current);
				if (info.Relationship == Kernel32.LOGICAL_PROCESSOR_RELATIONSHIP.RelationProcessorCore)
				{
					++physicalCoreCount;
				}

				// Each record's own `Size` gives the offset to the next one; only
				// `RelationProcessorCore` records add to the count.
				current += info.Size;
			}
		}
		finally
		{
			Marshal.FreeHGlobal(infoPtr);
		}

		// The logical count comes from the runtime rather than the buffer, so the two counts are
		// gathered independently.
		Processors = new ProcessorInfo
		{
			PhysicalCoreCount = physicalCoreCount,
			LogicalCoreCount = Environment.ProcessorCount,
		};
	}

	#endregion


	/// <summary>
	/// The explicit interface member and the public override share `GetPrintersInternal` and
	/// therefore share one cache.
	/// </summary>
	Task<IReadOnlyList<IWindowsPrinter>> IWindowsSystemInfo.GetPrinters(CancellationToken token)
		=> GetPrintersInternal(token);

	public override async Task<IReadOnlyList<IPrinter>> GetPrinters(CancellationToken token = default)
		=> await GetPrintersInternal(token);

	private readonly Func<PrintQueue, bool, IWindowsPrinter> _printerFactory;
	private readonly Lazy<IPrintContext> _printContext;

	private IPrintContext PrintContext => _printContext.Value;

	/// <summary>
	/// Holds the printer list from the last successful enumeration; an empty list means it must be
	/// enumerated again.
	/// </summary>
	private IReadOnlyList<IWindowsPrinter> _printers = Array.Empty<IWindowsPrinter>();

	public new IReadOnlyObservableList<IWindowsDisplay> Displays => DisplaysInternal;

	private Task<IReadOnlyList<IWindowsPrinter>> GetPrintersInternal(CancellationToken token)
	{
		// Only a non-empty list counts as cached, so a machine with no printers, or a failed
		// enumeration, is enumerated again on every call.
		if (_printers.Count > 0)
			return Task.FromResult(_printers);

		// Enumeration runs on the print context's dispatcher, and the cancellation token is passed
		// to that dispatch.
		return PrintContext.Dispatcher.InvokeAsyncChecked<IReadOnlyList<IWindowsPrinter>>(() =>
		{
			try
			{
#pragma warning disable CA5394 // Do not use insecure randomness

				var printServer = new PrintServer();


				var queues = printServer.GetPrintQueues(new[]
				{
					EnumeratedPrintQueueTypes.Local,
					EnumeratedPrintQueueTypes.Connections,
				});

				var defaultPrinter = LocalPrintServer.GetDefaultPrintQueue();

				// The default printer is matched by queue name; if there is no default queue, the
				// null-conditional makes every flag false.
				var retval = queues.Select(p => _printerFactory(p, p.Name == defaultPrinter?.Name))
					.ToList()
					;

				_printers = retval;
				return retval;

#pragma warning restore CA5394 // Do not use insecure randomness
			}
			catch (Exception ex)
			{
				// Failures are logged and turned into an empty list, which leaves the cache empty
				// so the next call retries.
				Log.Warning($"Failed to enumerate printers.",
					feature: LogAspect.Device,
					details: ex.ToString());

				// empty sentinel
				return Array.Empty<IWindowsPrinter>();
			}
		}, token);
	}

	/// <summary>
	/// All steps run on the main-thread dispatcher, and the returned task completes once make and
	/// model have been reloaded.
	/// </summary>
	public sealed override Task Refresh(SystemInfoRefreshFlags flags)
	{
		return this.OblaRoContext.MainThreadDispatcher.InvokeAsyncChecked(async () =>
		{
			WindowsAudioOutput.Invalidate();
			WindowsDisplay.Invalidate();

			// Clearing the cache makes the next `GetPrinters` call enumerate the queues again.
			_printers = Array.Empty<IWindowsPrinter>();

			await base.Refresh(flags);

			await RefreshMakeAndModel();
		}
		);
	}

	#region RefreshPlatformName

	public override void RefreshPlatformName() => PlatformName = LoadPlatformName();

	#endregion


	#region RefreshFileManagerName

	public override void RefreshFileManagerName() => FileManagerName = "Windows File Explorer";

	#endregion

	#region RefreshMemoryUsage

	/// <summary>
	/// Builds a `SystemMemoryInfo` snapshot. Fields whose API call fails stay at zero bytes or zero
	/// percent.
	/// </summary>
	public override void RefreshMemoryUsage()
	{
		if (Globals.SuppressSystemInfo)
			return;


		Win32.Kernel32.MEMORYSTATUSEX memStatus = new();

		var mem_physicalBytes = ByteSize.FromBits(0);
		var mem_freeBytes = ByteSize.FromBits(0);
		var mem_freeVirtual = ByteSize.FromBits(0);
		var mem_usedBytes = ByteSize.FromBits(0);
		var mem_usedPercent = 0f;

		if (Win32.Kernel32.GetPhysicallyInstalledSystemMemory(out var mem_physicalKiloBytes))
		{
			mem_physicalBytes = ByteSize.FromKilobytes(mem_physicalKiloBytes);
		}

		long memoryBytes = Process.GetCurrentProcess().WorkingSet64;
		var appMemoryUsage = new ByteSize(memoryBytes);

		if (Win32.Kernel32.GlobalMemoryStatusEx(memStatus))
		{
			// `dwMemoryLoad` is a whole percentage, so this gives a fraction. For example, a load
			// of 40 gives 0.4, and with 16,777,216 KB installed the used amount is 0.4 ×
			// 16,777,216 = 6,710,886.4 KB.
			mem_usedPercent = (float)memStatus.dwMemoryLoad / 100.0f;

			var mem_availPhysBytes = memStatus.ullAvailPhys;
			mem_freeBytes = new ByteSize(mem_availPhysBytes);

			mem_freeVirtual = new ByteSize(memStatus.ullAvailVirtual);

			mem_usedBytes = ByteSize.FromKilobytes(mem_usedPercent * mem_physicalKiloBytes);
		}

		// The installed size is queried a second time, and this result replaces the first.
		if (Win32.Kernel32.GetPhysicallyInstalledSystemMemory(out var installedKilobytes))
		{
			mem_physicalBytes = ByteSize.FromKilobytes(installedKilobytes);
		}

		Memory = new SystemMemoryInfo
		{
			AppUsage = appMemoryUsage,
			Installed = mem_physicalBytes,
			FreePhysical = mem_freeBytes,
			FreeVirtual = mem_freeVirtual,
			UsedPhysical = mem_usedBytes,
			UsedPercent = mem_usedPercent,
			FreePercent = 1.0f - mem_usedPercent
		};


	}

	#endregion

	#region RefreshGpuAccelerationStatus

	/// <summary>
	/// Maps WPF's rendering tier to a `GpuAccelerationStatus`. The status is left untouched outside
	/// WPF or when probing is suppressed.
	/// </summary>
	public override void RefreshGpuAccelerationStatus()
	{
		if (Globals.SuppressSystemInfo)
			return;

		if (Globals.Platform.Runtime.IsMicrosoftWpf)
		{
			// The tier is held in the high word, so 0x00020000 shifts down to 2, which maps to
			// fully enabled.
			var tier = WpfMediaCore.RenderCapability.Tier >> 16;

			// With software-only rendering forced, a capable card reports SupportedButDisabled instead
			// of its tier; tier 0 still reports NotSupported.
			if (WpfMediaCore.RenderOptions.ProcessRenderMode == WpfMediaInterop.RenderMode.SoftwareOnly)
			{
				GpuAccelerationStatus = tier == 0
					? GpuAccelerationStatus.NotSupported
					: GpuAccelerationStatus.SupportedButDisabled;
				return;
			}

			GpuAccelerationStatus = tier switch
			{
				0 => GpuAccelerationStatus.NotSupported,
				1 => GpuAccelerationStatus.SupportedAndPartiallyEnabled,
				2 => GpuAccelerationStatus.SupportedAndFullyEnabled,
				_ => GpuAccelerationStatus.Unknown,
			};
		}
	}

	#endregion

	#region RefreshHardwareFingerprint

	/// <summary>
	/// Hashes the system volume's serial number with MD5 and returns it as hex. It is static
	/// because the constructor passes the result into the base class.
	/// </summary>
	static string GenerateHardwareFingerprint()
	{
		var hardwareFingerprint = string.Empty;

		if (TryGetDiskSerialNumber(Environment.SystemDirectory, out string serialNumber))
		{
			hardwareFingerprint = CryptoHelper.Hash_MD5(serialNumber).ToHex();
		}

		if (string.IsNullOrWhiteSpace(hardwareFingerprint))
		{
			// Without a readable serial, every such machine gets the same fingerprint: the hash of
			// this fixed string.
			hardwareFingerprint = CryptoHelper.Hash_MD5("i love to eat peanut butter").ToHex();
		}

		return hardwareFingerprint;
	}

	#endregion


	#region RefreshUiSettings

	/// <summary>
	/// The base settings are applied first; under WPF, the Windows Forms double-click rectangle
	/// (pixels) and time (milliseconds) then replace the double-click values.
	/// </summary>
	public override void RefreshUiSettings()
	{
		base.RefreshUiSettings();

		if (Globals.Platform.Runtime.IsMicrosoftWpf)
		{
			var doubleClickSize = WindowsForms.SystemInformation.DoubleClickSize;
			DoubleClickSize = new Size(doubleClickSize.Width, doubleClickSize.Height);
			int doubleClickTime = WindowsForms.SystemInformation.DoubleClickTime;
			DoubleClickTime = TimeSpan.FromMilliseconds(doubleClickTime);
		}

	}

	#endregion


	#region Helpers



	/// <summary>
	/// Reads the serial of the volume that holds `path`. It returns false when probing is
	/// suppressed or the API call fails.
	/// </summary>
	static bool TryGetDiskSerialNumber(string path, out string serialNumber)
	{
		if (Globals.SuppressSystemInfo)
		{
			serialNumber = string.Empty;
			return false;
		}

		serialNumber = string.Empty;

		//The max value for this parameter is MAX_PATH+1, which is 261.
		uint uVolumeSerialNo = 0;
		uint uMaxComponentLen = 0;
		uint uFileSystemFlag = 0;

		var VolumeNameBuff = new StringBuilder(256);
		var FileSystemNameBuff = new StringBuilder(256);

		var hr = Win32.Kernel32.GetVolumeInformation(path,
									 VolumeNameBuff, (uint)VolumeNameBuff.Capacity,
									 ref uVolumeSerialNo,
									 ref uMaxComponentLen,
									 ref uFileSystemFlag,
									 FileSystemNameBuff, (uint)FileSystemNameBuff.Capacity);

		// GetVolumeInformation gives zero when it fails; only a nonzero result goes on to use the serial.
		if (hr == 0)
			return false;

		// The serial is formatted as eight uppercase hex digits, so 0x1A2B3C4D becomes "1A2B3C4D".
		serialNumber = uVolumeSerialNo.ToString("X8");

		if (String.IsNullOrWhiteSpace(serialNumber))
			return false;

		return true;
	}



	#endregion

	#region Displays


	/// <summary>
	/// Schedules the rebuild on the main-thread dispatcher without waiting for it; faults are
	/// handed to `HandleFaulted`.
	/// </summary>
	public override void RefreshDisplays()
	{
		this.OblaRoContext.MainThreadDispatcher.InvokeAsyncChecked(() =>
		{
			IReadOnlyArray<IWindowsDisplay> retvalArray = ReadOnlyArray<IWindowsDisplay>.Empty;
			var displayCount = 0;

			// recalculate all displays
			// invalidate cached screen info

			try
			{
				// The old count is read before invalidation so the log can report how many
				// displays were added or removed.
				displayCount = DisplaysInternal.Count;
				WindowsDisplay.Invalidate();
				retvalArray = WindowsDisplay.AllDisplays;
			}
			catch (Exception ex)
			{
				// NOTE - this ONLY logs in the event of a FAILURE
				Log.Warning($"Error enumerating displays: {ex}");
			}


			// no work was done?
			if (retvalArray.Count == 0)
			{
				// An empty result, including one caused by an exception, leaves the current
				// display list unchanged.
				Log.Warning($"Found zero displays!");
				return;
			}


			var beforeCount = displayCount;
			var afterCount = retvalArray.Count;
			// For example, going from 2 displays to 3 gives " (added 1)", and equal counts give no
			// suffix.
			var delta = (beforeCount > afterCount) ? $" (removed {beforeCount - afterCount})" : (beforeCount < afterCount) ? $" (added {afterCount - beforeCount})" : "";

			Log.Info("Display settings changed" + delta);

			// Purge existing entries
			// Remove all old items
			using (DisplaysInternal.BeginNotifySuspensionScope())
			{
				// Clear and refill happen inside the notification suspension scope.
				DisplaysInternal.Clear();

				DisplaysInternal.SetItems(retvalArray);
			}
		}, CancellationToken.None)
		.HandleFaulted();
	}

	/// <summary>
	/// Rebuilds the adapter list from WMI. When probing is suppressed the method returns early, so
	/// the previous list stays.
	/// </summary>
	public override async Task RefreshDisplayAdapters()
	{
		if (Globals.SuppressSystemInfo)
			return; // do not invalidate the values.

		var adapters = new List<DisplayAdapterInfo>();

		try
		{
			var results = await QueryWmiAsync("SELECT Name, DriverVersion, PNPDeviceID FROM Win32_VideoController");
			foreach (var entries in results)
			{
				// An adapter with no name is numbered by its position, so a nameless third row
				// becomes "Adapter #3".
				var name = entries.GetValueOrDefault("Name")?.ToString() ?? $"Adapter #{adapters.Count + 1}";
				var driverVersion = entries.GetValueOrDefault("DriverVersion")?.ToString();
				var pnpDeviceId = entries.GetValueOrDefault("PNPDeviceID")?.ToString();

				adapters.Add(new DisplayAdapterInfo(
					name,
					driverVersion,
					AdapterId: WindowsGpuPreferenceStore.AdapterIdFromPnpDeviceId(pnpDeviceId)));
			}
		}
		catch { }

		// Any WMI failure, including a timeout, is swallowed, and the list is replaced with
		// whatever rows were collected, which may be none.
		DisplayAdaptersInternal.SetItems(adapters.AsReadOnlyArray());
	}

	#endregion


	#region RefreshBrowserName

	/// <summary>
	/// Maps the user's http ProgId to a display name. The `finally` block always assigns
	/// `WebBrowserName`, so suppression, a missing key and unknown ProgIds all give "Browser".
	/// </summary>
	public override void RefreshBrowserName()
	{
		string browserName = "Browser";

		try
		{
			if (Globals.SuppressSystemInfo)
				return;

			using var urlAssociationsKey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(
					@"Software\Microsoft\Windows\Shell\Associations\UrlAssociations\http\UserChoice");

			var progIdValue = urlAssociationsKey?.GetValue("Progid");
			if (progIdValue == null)
				return;

			switch (progIdValue!.ToString())
			{
				case "IE.HTTP":
					browserName = "Internet Explorer";
					break;
				case "FirefoxURL":
					browserName = "Firefox";
					break;
				case "ChromeHTML":
					browserName = "Google Chrome";
					break;
				case "OperaStable":
					browserName = "Opera";
					break;
				case "SafariHTML":
					browserName = "Safari";
					break;
				case "AppXq0fevzme2pys62n3e0fbqa7peapykr8v":
					browserName = "Microsoft Edge";
					break;
				default:

					break;
			}
		}
		catch (Exception)
		{
			Log.Info("Unable to detect default browser.");
		}
		finally
		{
			// This also runs on the early returns above, which is why suppression ends in
			// "Browser" rather than in no change.
			WebBrowserName = browserName;
		}
	}
	#endregion


	#region MakeAndModel

	/// <summary>
	/// Reads make and model from `Win32_ComputerSystem`. When several rows arrive, the last
	/// accepted value wins.
	/// </summary>
	protected async Task RefreshMakeAndModel()
	{
		if (Globals.SuppressSystemInfo)
		{
			Manufacturer = "Unknown";
			Model = "Unknown";
			return;
		}

		try
		{
			var results = await QueryWmiAsync("SELECT Manufacturer, Model FROM Win32_ComputerSystem");
			if (results != null && results.Count > 0)
			{
				foreach (var entries in results)
				{
					var manufacturer = entries.GetValueOrDefault("Manufacturer")?.ToString();
					var model = entries.GetValueOrDefault("Model")?.ToString();

					// The generic placeholder strings are skipped, and the property then keeps its
					// previous value.
					if (!string.Equals(manufacturer, "System manufacturer", StringComparison.OrdinalIgnoreCase))
						Manufacturer = manufacturer;

					if (!string.Equals(model, "System Product Name", StringComparison.OrdinalIgnoreCase))
						Model = model;
				}
			}
		}
		catch { }

		// Query failures are swallowed, so blank or missing values end as "Unknown".
		if (string.IsNullOrWhiteSpace(Manufacturer))
			Manufacturer = "Unknown";

		if (string.IsNullOrWhiteSpace(Model))
			Model = "Unknown";
	}

	#endregion

	#region OsName

	/// <summary>
	/// When the registry read fails, the current `PlatformName` is kept, or "Unknown" if there is
	/// none.
	/// </summary>
	protected string LoadPlatformName()
		=> TryLoadPlatformNameFromRegistry(out var osName) ? osName : PlatformName ?? "Unknown";

	/// <summary>
	/// Builds a name from the kernel32.dll version and the 64-bit view of the `CurrentVersion`
	/// registry key. Any exception, including a missing key, is logged and gives false.
	/// </summary>
	private static bool TryLoadPlatformNameFromRegistry(out string platformName)
	{
		if (Globals.SuppressSystemInfo)
		{
			platformName = string.Empty;
			return false;
		}

		platformName = "";

		try
		{
			var kernelLib = IOPath.Combine(Environment.SystemDirectory, "Kernel32.dll");
			var kernelFileInfo = FileVersionInfo.GetVersionInfo(kernelLib);

			var registryHive = Microsoft.Win32.RegistryHive.LocalMachine;
			var registryView = Microsoft.Win32.RegistryView.Registry64;

			using var baseKey = Microsoft.Win32.RegistryKey.OpenBaseKey(registryHive, registryView);
			using var subKey = baseKey.OpenSubKey(@"Software\Microsoft\Windows NT\CurrentVersion", false);

			// Builds 22000 and later with major version 10 are named "Windows 11" plus the
			// `EditionID`, instead of using `ProductName`.
			if (kernelFileInfo.ProductMajorPart == 10 && kernelFileInfo.ProductBuildPart >= 22000)
			{
				platformName = "Windows 11";
				var editionId = subKey.GetValue("EditionID");
				if (editionId is string)
				{
					// 11 Pro
					platformName += " " + editionId;
				}
			}
			else
			{
				platformName = (string)subKey.GetValue("ProductName") ?? string.Empty;
			}

			// Pro
			//"Windows 11 Pro 23H2"
			//ProductName	Windows 10 Pro
			//ReleaseId	2009
			//DisplayVersion  22H2

			var releaseId = subKey.GetValue("ReleaseId");
			// 2009
			var displayVersion = subKey.GetValue("DisplayVersion");
			// 22H2
			if (displayVersion is string)
			{
				// `DisplayVersion` takes precedence; `ReleaseId` is appended only when
				// `DisplayVersion` is absent.
				platformName += " " + displayVersion;
			}
			else if (releaseId is string)
			{
				platformName += " " + releaseId;
			}

			platformName = platformName?.Replace("Professional", "Pro") ?? string.Empty;

			// For example, build 22631 with `EditionID` "Professional" and `DisplayVersion` "23H2"
			// gives "Windows 11 Pro 23H2, Build 22631 64-bit".
			platformName += ", Build " + kernelFileInfo.ProductBuildPart;
			platformName += Environment.Is64BitOperatingSystem ? " 64-bit" : " 32-bit";
			return true;
		}
		catch (Exception ex)
		{
			Log.Info($"Failed to retrieve platform info: {ex.Message}");
		}

		return false;
	}

	#endregion


	#region Helpers

	/// <summary>
	/// Runs a WMI query on the thread pool and returns each row as a case-insensitive name-to-value
	/// map.
	/// </summary>
	static async Task<IReadOnlyList<IReadOnlyDictionary<string, object>>> QueryWmiAsync(string query, int timeoutMs = 5000)
	{
		using var cts = new CancellationTokenSource();
		var task = Task.Run<IReadOnlyList<IReadOnlyDictionary<string, object>>>(() =>
		{
			try
			{
				using var searcher = new ManagementObjectSearcher(query);
				using var targetDirectoryObject = searcher.Get();

				var retval = new List<IReadOnlyDictionary<string, object>>();

				foreach (ManagementObject fileObject in targetDirectoryObject)
				{
					using (fileObject)
					{
						var entries = new Dictionary<string, object>(
							StringComparer.OrdinalIgnoreCase);

						// This allows .NET to fetch the properties into view
						foreach (var p in fileObject.Properties)
							entries[p.Name] = p.Value;

						retval.Add(entries);
					}
				}

				return retval;
			}
			catch (ManagementException)
			{
				// A WMI error reaches the caller as `OperationCanceledException` instead of
				// `ManagementException`.
				throw new OperationCanceledException();
			}
		}, cts.Token);
		// Attaching the fault handler observes an exception even if the query finishes after the
		// timeout and nobody awaits it.
		_ = task.HandleFaulted(); // just in case 

		// The query races a delay of `timeoutMs`, 5000 ms by default. On timeout the worker is not
		// stopped and its later result is discarded.
		if (await Task.WhenAny(task, Task.Delay(timeoutMs, cts.Token)) == task)
		{
			return await task; // safe, it already completed
		}

		Log.Info("WMI query timed out: " + query);

		// Callers in this class catch this exception and fall back to default or partial values.
		throw new TimeoutException($"WMI query timed out after {timeoutMs}ms: {query}");
	}


	#endregion
}
