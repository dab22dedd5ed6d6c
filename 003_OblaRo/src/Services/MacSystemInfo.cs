/*
 * Gathers macOS hardware and environment details for the shared system-info service by reading
 * sysctl keys, Mach VM statistics, IOKit registry services, bundle metadata and Launch Services.
 * Each Refresh* override stores its result in a property of the base class. Most of them return
 * early or fall back to defaults when Globals.SuppressSystemInfo is set. Display and whole-service
 * refreshes run on the main thread dispatcher, and the MacDisplay cache is invalidated before it
 * is read there. Adapter, memory, browser and make/model probes catch their own exceptions and log
 * them, so one failed probe leaves the other values in place.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

using Humanizer.Bytes;

using OblaRo.Collections;
using OblaRo.Devices;
using OblaRo.Extensions;
using OblaRo.Graphics;
using OblaRo.Interop;
using OblaRo.Logging;
using OblaRo.Threading;
using OblaRo.Utils;

namespace OblaRo.Services;

[ServiceRegistration( CreationPolicy.Singleton, typeof( IMacSystemInfo ), typeof( ISystemInfo ) )]
public class MacSystemInfo : MacSystemInfoBase, IMacSystemInfo
{
    #region Fields

    private const byte PciDisplayControllerBaseClass = 0x03; // PCI display controller
    private const int DisplayLinkUsbVendorId = 0x17e9;       // DisplayLink, Inc.
    private const string DisplayLinkManagerBundle = "/Applications/DisplayLink Manager.app";
    private const string Unknown = "Unknown";

    #endregion

    #region Constructors

    public MacSystemInfo( Lazy<IOblaRoContext> oblaRoContext )
        : base( GenerateHardwareFingerprint(), oblaRoContext ) {}

    #endregion

    #region Methods

    /// <summary>
    /// Runs on the main thread so the display cache is cleared and read on the thread that owns it.
    /// </summary>
    public sealed override Task Refresh( SystemInfoRefreshFlags flags ) => OblaRoContext.MainThreadDispatcher.InvokeAsync( async () =>
    {
        // The cache is invalidated before base.Refresh so any display read during that refresh
        // sees current hardware; make and model are read last, after the base refresh has run.
        MacDisplay.Invalidate();
        await base.Refresh( flags );
        this.RefreshMakeAndModel();
    } );

    public override void RefreshPlatformName() => PlatformName = LoadPlatformName();

    public override void RefreshFileManagerName() => FileManagerName = "Finder";

    public override void RefreshProcessor()
    {
        if ( Globals.SuppressSystemInfo )
        {
            base.RefreshProcessor();
            return;
        }

        // Sysctl.GetInt32 yields a nullable value; a missing key or a non-positive result leaves
        // the physical and performance counts null, while the logical count falls back to
        // Environment.ProcessorCount so it always has a value.
        var physicalCores = Sysctl.GetInt32( "hw.physicalcpu" );
        var logicalCores = Sysctl.GetInt32( "hw.logicalcpu" );
        var performanceCores = Sysctl.GetInt32( "hw.perflevel0.physicalcpu" );

        Processors = new ProcessorInfo {
            PhysicalCoreCount = physicalCores is > 0 ? physicalCores : null,
            LogicalCoreCount = logicalCores is > 0 ? logicalCores.Value : Environment.ProcessorCount,
            PerformanceCoreCount = performanceCores is > 0 ? performanceCores : null
        };
    }

    public override void RefreshMemoryUsage()
    {
        if ( Globals.SuppressSystemInfo )
        {
            return;
        }

        try
        {
            Memory = ReadMemory();
        }
        catch ( Exception ex )
        {
            Log.Info( $"Unable to read memory usage: {ex.Message}", LogAspect.SystemInfo );
        }
    }

    /// <summary>
    /// Used memory is the VM statistics' used page count times the page size, capped at the
    /// installed total. For example, 500,000 pages of 16,384 bytes on a 17,179,869,184-byte machine
    /// gives 8,192,000,000 used, 8,987,869,184 free and a used fraction of about 0.477. If the VM
    /// statistics call fails, used stays 0, so free equals installed and the used fraction is 0.
    /// </summary>
    internal static SystemMemoryInfo ReadMemory()
    {
        // Physical memory installed (hw.memsize is 64-bit; GC fallback)
        long total = Sysctl.TryGetInt64( "hw.memsize", out var memsize ) && memsize > 0
            ? memsize
            : GC.GetGCMemoryInfo().TotalAvailableMemoryBytes;

        // A missing or non-positive vm.pagesize falls back to the runtime's page size.
        var pageSize = Sysctl.GetInt32( "vm.pagesize" );
        var pageBytes = pageSize is > 0 ? pageSize.Value : Environment.SystemPageSize;

        // Physical memory actually in use, capped at the installed total
        var usedPhysical = 0L;

        if ( MachHost.TryGetVmStatistics( out var stats ) )
        {
            usedPhysical = Math.Min( total, (long)stats.UsedPages * pageBytes );
        }

        // The cap on the line above keeps this value from going negative, and Math.Max guards it
        // as well.
        var freePhysical = Math.Max( 0, total - usedPhysical );

        // A zero total would divide by zero, so the fraction is forced to 0 and FreePercent
        // becomes 1.
        var usedPercent = total > 0
            ? (float)usedPhysical / total
            : 0f;

        // Free virtual = free physical + available swap
        var swapFree = ReadSwapAvailableBytes();
        var appUsage = Process.GetCurrentProcess().WorkingSet64;

        return new SystemMemoryInfo {
            Installed = ByteSize.FromBytes( total ),
            UsedPhysical = ByteSize.FromBytes( usedPhysical ),
            FreePhysical = ByteSize.FromBytes( freePhysical ),
            FreeVirtual = ByteSize.FromBytes( freePhysical + swapFree ),
            UsedPercent = usedPercent,
            FreePercent = 1 - usedPercent,
            AppUsage = ByteSize.FromBytes( appUsage )
        };
    }

    // The xsw_usage struct (sys/sysctl.h) layout:
    //   uint64 xsu_total | xsu_avail | xsu_used | int xsu_pagesize | boolean_t xsu_encrypted
    // Bytes 8..15 hold xsu_avail.
    private static long ReadSwapAvailableBytes()
    {
        // The 24-byte minimum covers the three 64-bit fields. A shorter or failed read counts as
        // no available swap, so FreeVirtual then equals FreePhysical.
        return Sysctl.TryGetBytes( "vm.swapusage", out var data ) && data.Length >= 24
            ? (long)BitConverter.ToUInt64( data, 8 )  // xsu_avail
            : 0;
    }

    public override void RefreshGpuAccelerationStatus()
    {
        if ( Globals.SuppressSystemInfo )
        {
            return;
        }

        GpuAccelerationStatus = GpuAccelerationStatus.SupportedAndFullyEnabled; // Assume enabled on macOS
    }

    /// <summary>
    /// The fingerprint is the hex MD5 of the disk serial number when one is obtained. Otherwise it
    /// is the hex MD5 of a fixed string, so every run without a serial yields the same value. It is
    /// computed once, in the constructor, and passed to the base class.
    /// </summary>
    private static string GenerateHardwareFingerprint()
    {
        var serial = string.Empty;

        if ( TryGetDiskSerialNumber( Environment.SystemDirectory, out var diskSerialNumber ) )
        {
            serial = CryptoHelper.Hash_MD5( diskSerialNumber ).ToHex();
        }

        if ( string.IsNullOrWhiteSpace( serial ) )
        {
            serial = CryptoHelper.Hash_MD5( "i love to eat peanut butter" ).ToHex();
        }

        return serial;
    }

    private static bool TryGetDiskSerialNumber( string path, out string serialNumber )
    {
        serialNumber = string.Empty;

        return false;
    }

    public override void RefreshDisplays()
    {
        // InvokeAsyncChecked queues the work on the main thread and returns at once. HandleFaulted
        // logs any fault under the Displays aspect, so callers never observe the result.
        OblaRoContext.MainThreadDispatcher.InvokeAsyncChecked( () =>
        {
            var displays = ReadOnlyArray<IMacDisplay>.Empty;
            var preCount = 0;

            try
            {
                // The previous count is taken before the cache is invalidated so that the log can
                // report the change. For example, 2 before and 3 after gives a diff of -1 and the
                // message "Display settings changed (added 1)".
                preCount = DisplaysInternal.Count;

                MacDisplay.Invalidate();
                displays = MacDisplay.AllDisplays;
            }
            catch ( Exception ex )
            {
                Log.Warning( $"Error enumerating displays: {ex}", LogAspect.SystemInfo );
            }

            // When zero displays are found, or enumeration throws, the existing list is left
            // untouched rather than cleared.
            if ( displays.Count == 0 )
            {
                Log.Warning( $"Found zero displays!", LogAspect.SystemInfo );
            }
            else
            {
                var diff = preCount - displays.Count;
                var countDiff = diff > 0
                    ? $" (removed {diff})"
                    : diff < 0
                        ? $" (added {Math.Abs( diff )})"
                        : string.Empty;

                Log.Info( "Display settings changed" + countDiff, LogAspect.SystemInfo );

                // The Clear and SetItems calls run inside one suspension scope, so observers do
                // not react to the empty list in between.
                using ( DisplaysInternal.BeginNotifySuspensionScope( false ) )
                {
                    DisplaysInternal.Clear();
                    DisplaysInternal.SetItems( displays );
                }
            }
        } ).HandleFaulted( LogAspect.Displays );
    }

    public override Task RefreshDisplayAdapters()
    {
        if ( Globals.SuppressSystemInfo )
        {
            return Task.CompletedTask;
        }

        var adapters = new List<DisplayAdapterInfo>();

        // GPU adapters are collected before DisplayLink devices. If the DisplayLink scan throws,
        // the GPUs already gathered are still published below; a failure in the GPU scan skips
        // both.
        try
        {
            adapters.AddRange( ReadGpuAdapters() );
            adapters.AddRange( ReadDisplayLinkAdapters() );
        }
        catch ( Exception ex )
        {
            Log.Info( $"Unable to enumerate display adapters: {ex.Message}", LogAspect.SystemInfo );
        }

        _ = DisplayAdaptersInternal.SetItems( adapters.AsReadOnlyArray() );
        return Task.CompletedTask;
    }

    /// <summary>
    /// Enumerates the GPUs driving the displays. <c>IOAccelerator</c> plugins are tried first,
    /// then the PCI display controllers and finally the <c>AppleParavirtGPU</c> device.
    /// </summary>
    internal static List<DisplayAdapterInfo> ReadGpuAdapters()
    {
        // A later source is tried only when every earlier one produced no adapters, so results
        // from different sources are never mixed.
        var adapters = ReadAcceleratorAdapters();

        if ( adapters.Count == 0 )
        {
            adapters = ReadPciDisplayAdapters();
        }

        if ( adapters.Count == 0 )
        {
            adapters = ReadParavirtualAdapters();
        }

        return adapters;
    }

    /// <summary>
    /// Reads native <c>IOAccelerator</c> plugins, naming each by its <c>model</c> and, when
    /// known, its GPU core count.
    /// </summary>
    internal static List<DisplayAdapterInfo> ReadAcceleratorAdapters()
    {
        var adapters = new List<DisplayAdapterInfo>();
        var services = IOKit.GetServices( "IOAccelerator" );

        try
        {
            // Names are deduplicated, so several accelerator services that report the same model
            // and core count collapse to one entry. For example, model "X" with 10 cores becomes
            // "X (10-core GPU)".
            foreach ( var service in services )
            {
                // GPU-family accelerators describe themselves directly
                var model = service.GetString( "model" );

                // Sub-accelerators (compute contexts, etc.) expose `model` from their parent GPU
                if ( model is null )
                {
                    // The parent may be null, which leaves the model null, and the service is then
                    // skipped. The using disposes the parent at the end of this block.
                    using var parent = service.Parent();
                    model = parent?.GetString( "model" );
                }

                if ( string.IsNullOrWhiteSpace( model ) )
                {
                    continue;
                }

                var cores = service.GetInt32( "gpu-core-count" );
                var name = cores is > 0 ? $"{model} ({cores}-core GPU)" : model;

                if ( !adapters.Exists( a => a.Name == name ) )
                {
                    adapters.Add( new DisplayAdapterInfo( name ) );
                }
            }
        }
        finally
        {
            // Every service handle is disposed in finally, even when the loop throws part way
            // through.
            services.ForEach( s => s.Dispose() );
        }

        return adapters;
    }

    /// <summary>
    /// Reads PCI display controllers. When no model name is published, the name falls back
    /// to the vendor:device IDs.
    /// </summary>
    internal static List<DisplayAdapterInfo> ReadPciDisplayAdapters()
    {
        var adapters = new List<DisplayAdapterInfo>();
        var services = IOKit.GetServices( "IOPCIDevice" );

        try
        {
            foreach ( var service in services )
            {
                // class-code is the 24-bit PCI class code; byte 2 is the base class
                var classCode = service.GetBytes( "class-code" );

                // Byte index 2 is checked, so a class code shorter than 3 bytes, or one whose base
                // class is not a display controller, is skipped.
                if ( classCode is not { Length: >= 3 } || classCode[2] != PciDisplayControllerBaseClass )
                {
                    continue;
                }

                // Some drivers publish a marketing model; otherwise fall back to the
                // descriptive class plus the vendor:device ID pair (devices carry 2-byte IDs)
                var name = service.GetString( "model" );

                if ( string.IsNullOrWhiteSpace( name ) )
                {
                    var vendor = service.GetBytes( "vendor-id" );
                    var device = service.GetBytes( "device-id" );

                    // Each ID is read as a little-endian 16-bit value from the first two bytes.
                    // For example, vendor bytes {0x34, 0x12} and device bytes {0x78, 0x56} give
                    // the name "PCI display controller 1234:5678". If either property is shorter
                    // than 2 bytes, the name carries no IDs.
                    var ids = vendor is { Length: >= 2 } && device is { Length: >= 2 }
                        ? $" {BitConverter.ToUInt16( vendor, 0 ):x4}:{BitConverter.ToUInt16( device, 0 ):x4}"
                        : string.Empty;

                    name = "PCI display controller" + ids;
                }

                if ( !adapters.Exists( a => a.Name == name ) )
                {
                    adapters.Add( new DisplayAdapterInfo( name ) );
                }
            }
        }
        finally
        {
            services.ForEach( s => s.Dispose() );
        }

        return adapters;
    }

    /// <summary>
    /// Reads the Apple paravirtual GPU presented to virtual machine guests, named by its
    /// <c>model</c> property when present.
    /// </summary>
    internal static List<DisplayAdapterInfo> ReadParavirtualAdapters()
    {
        var adapters = new List<DisplayAdapterInfo>();
        var services = IOKit.GetServices( "AppleParavirtGPU" );

        try
        {
            foreach ( var service in services )
            {
                // Services that publish no model all share the default name, so deduplication
                // reduces them to a single entry.
                var name = service.GetString( "model" ) ?? "Apple Paravirtual device";

                if ( !adapters.Exists( a => a.Name == name ) )
                {
                    adapters.Add( new DisplayAdapterInfo( name ) );
                }
            }
        }
        finally
        {
            services.ForEach( s => s.Dispose() );
        }

        return adapters;
    }

    /// <summary>
    /// Reads DisplayLink docking stations and adapters. They are USB devices with no GPU driver,
    /// so each is tagged with the installed DisplayLink Manager version.
    /// </summary>
    internal static List<DisplayAdapterInfo> ReadDisplayLinkAdapters()
    {
        var adapters = new List<DisplayAdapterInfo>();
        var services = IOKit.GetServices( "IOUSBHostDevice" );

        try
        {
            string? managerInfo = null;

            foreach ( var service in services )
            {
                var vendorName = service.GetString( "USB Vendor Name" ) ?? string.Empty;
                var productName = service.GetString( "USB Product Name" ) ?? string.Empty;

                // A device matches on the numeric vendor ID, or on "DisplayLink" appearing
                // anywhere in its vendor or product string, compared case-insensitively.
                var isDisplayLink = service.GetInt32( "idVendor" ) == DisplayLinkUsbVendorId
                    || vendorName.Contains( "DisplayLink", StringComparison.OrdinalIgnoreCase )
                    || productName.Contains( "DisplayLink", StringComparison.OrdinalIgnoreCase );

                if ( !isDisplayLink )
                {
                    continue;
                }

                // The manager version is read at most once per call, and only when a matching
                // device exists. All DisplayLink entries then share the same text.
                managerInfo ??= ReadDisplayLinkManagerVersion();

                // Product names are sometimes just the chip code (e.g. "DL-3K50") - prefix the vendor
                var name = productName.Contains( "DisplayLink", StringComparison.OrdinalIgnoreCase )
                    ? productName
                    : ( "DisplayLink " + productName ).Trim();

                // The second argument attaches the manager text to each DisplayLink adapter entry.
                adapters.Add( new DisplayAdapterInfo( name, managerInfo ) );
            }
        }
        finally
        {
            services.ForEach( s => s.Dispose() );
        }

        return adapters;
    }

    private static string ReadDisplayLinkManagerVersion()
    {
        if ( !Directory.Exists( DisplayLinkManagerBundle ) )
        {
            return "DisplayLink Manager not installed";
        }

        // The short version string is preferred, and the build version is used only when it is
        // null. A blank result gives the plain "DisplayLink Manager" label.
        var values = CF.BundleInfoStrings( DisplayLinkManagerBundle, "CFBundleShortVersionString", "CFBundleVersion" );
        var version = values[0] ?? values[1];

        return string.IsNullOrWhiteSpace( version ) ? "DisplayLink Manager" : "DisplayLink Manager " + version;
    }

    public override void RefreshBrowserName()
    {
        var browserName = "Browser";

        try
        {
            try
            {
                if ( Globals.SuppressSystemInfo )
                {
                    return;
                }

                browserName = ReadDefaultBrowserName() ?? browserName;
            }
            catch ( Exception )
            {
                Log.Info( "Unable to detect default browser.", LogAspect.SystemInfo );
            }
        }
        finally
        {
            // The finally block sets the property on every path. It still runs when suppression
            // returns early or detection throws, and in those cases the generic "Browser" name is
            // stored.
            WebBrowserName = browserName;
        }
    }

    /// <summary>
    /// Resolves the display name of the default web browser's application bundle.
    /// </summary>
    internal static string? ReadDefaultBrowserName()
    {
        // Launch Services resolves the app registered for the http scheme, and that app's display
        // name is returned. This method does not catch exceptions itself; RefreshBrowserName
        // handles them.
        return LaunchServices.GetApplicationDisplayName( LaunchServices.GetDefaultApplicationPath( "http://" ) );
    }

    protected void RefreshMakeAndModel()
    {
        if ( Globals.SuppressSystemInfo )
        {
            Manufacturer = Unknown;
            Model = Unknown;
        }
        else
        {
            try
            {
                var (manufacturer, model, modelNumber) = ReadMakeAndModel();

                // Blank values read from the system do not overwrite what was stored before.
                // "Unknown" is used only when nothing usable is present afterwards.
                if ( !string.IsNullOrWhiteSpace( manufacturer ) )
                {
                    Manufacturer = manufacturer;
                }

                if ( !string.IsNullOrWhiteSpace( model ) )
                {
                    // A model number, when present, is appended in parentheses. For example, model
                    // "M" with number "N" is stored as "M (N)".
                    Model = string.IsNullOrWhiteSpace( modelNumber )
                        ? model
                        : $"{model} ({modelNumber})";
                }
            }
            catch ( Exception ex )
            {
                Log.Info( "Unable to read make/model: " + ex.Message, LogAspect.SystemInfo );
            }

            if ( string.IsNullOrWhiteSpace( Manufacturer ) )
            {
                Manufacturer = Unknown;
            }

            if ( string.IsNullOrWhiteSpace( Model ) )
            {
                Model = Unknown;
            }
        }
    }

    /// <summary>
    /// Reads the hardware manufacturer and model from IOKit and sysctl.
    /// </summary>
    /// <returns>The manufacturer, model, and model number, when each is available.</returns>
    internal static (string? Manufacturer, string? Model, string? ModelNumber) ReadMakeAndModel()
    {
        var platform = IOKit.GetPlatformExpertStrings( "manufacturer", "model", "model-number" );
        // The hw.model sysctl takes precedence over the platform-expert model string.
        var model = Sysctl.GetString( "hw.model" ) ?? platform[1];

        // When a model was found but no manufacturer, the manufacturer defaults to "Apple". When
        // neither was found, both stay null, and the caller then stores "Unknown".
        return (platform[0] ?? (model is not null ? "Apple" : null), model, platform[2]);
    }

    protected string LoadPlatformName()
    {
        PlatformName = Globals.Platform.Runtime.GetName( false );
        return PlatformName;
    }

    #endregion

    #region Properties

    /// <summary>
    /// This exposes the same DisplaysInternal list as the base class's IDisplay-typed property, but
    /// typed as IMacDisplay.
    /// </summary>
    public IReadOnlyObservableList<IMacDisplay> Displays => DisplaysInternal;

    #endregion

    #region Platform

    #region printers

    /// <summary>
    /// The task completes at once with a list holding one MacPrinter.
    /// </summary>
    public override Task<IReadOnlyList<IPrinter>> GetPrinters( CancellationToken token = default )
        => Task.FromResult<IReadOnlyList<IPrinter>>( new IPrinter[] { new MacPrinter() } );

    #endregion

    #endregion
}
