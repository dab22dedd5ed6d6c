using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Humanizer;
using OblaRo.Collections;
using OblaRo.Devices;
using OblaRo.Graphics;
using OblaRo.Spatial;

namespace OblaRo.Services;

/// <summary>
/// Defines a service that provides information about the user's computer hardware.
/// </summary>
public abstract class SystemInfo : ServiceBase, ISystemInfo
{

    #region Fields

    /// <summary>
    /// Stays null until a derived class or a refresh method assigns it. Every setter in this class
    /// is protected and goes through Notifier.SetProperty.
    /// </summary>
    private IKeyboard? _keyboard;
    private SystemMemoryInfo? _memory;
    private ProcessorInfo? _processor;
    private string? _platformName;
    private string? _fileManagerName;
    private string? _webBrowserName;
    /// <summary>
    /// Empty and zero until RefreshUiSettings runs; the constructor refreshes nothing, so these
    /// defaults are what callers see before the first Refresh.
    /// </summary>
    private Size _doubleClickSize = Size.Empty;
    private TimeSpan _doubleClickTime = TimeSpan.Zero;
    private GpuAccelerationStatus _gpuAccelerationStatus;
    private string? _manufacturer;
    private string? _model;

    #endregion

    #region Constructors

    /// <summary>
    /// Initializes a new instance of the <see cref="SystemInfo"/> class.
    /// </summary>
    /// <param name="hardwareFingerprint">A key used for activation that uniquely identifies this machine</param>
    protected SystemInfo(string? hardwareFingerprint, Lazy<IOblaRoContext> oblaRoContext)
        : base(oblaRoContext)
    {
        // Assigned once here. The property has no setter, so no change notification is ever raised
        // for it.
        this.HardwareFingerprint = hardwareFingerprint;
    }

    /// <inheritdoc />
    public virtual Task<IReadOnlyList<IPrinter>> GetPrinters(CancellationToken token = default)
        => Task.FromResult((IReadOnlyList<IPrinter>)Array.Empty<IPrinter>());

    /// <inheritdoc />
    public virtual async Task Refresh(SystemInfoRefreshFlags flags = SystemInfoRefreshFlags.All)
    {
        // Each flag is tested on its own, so any combination of flags runs every matching refresh,
        // in this fixed order.
        if (flags.HasFlag(SystemInfoRefreshFlags.PlatformName))
            RefreshPlatformName();
        if (flags.HasFlag(SystemInfoRefreshFlags.FileManagerName))
            RefreshFileManagerName();
        if (flags.HasFlag(SystemInfoRefreshFlags.Processor))
            RefreshProcessor();
        if (flags.HasFlag(SystemInfoRefreshFlags.GpuAccelerationStatus))
            RefreshGpuAccelerationStatus();
        if (flags.HasFlag(SystemInfoRefreshFlags.Displays))
            RefreshDisplays();
        if (flags.HasFlag(SystemInfoRefreshFlags.DisplayAdapters))
            await RefreshDisplayAdapters();
        if (flags.HasFlag(SystemInfoRefreshFlags.BrowserName))
            RefreshBrowserName();
        if (flags.HasFlag(SystemInfoRefreshFlags.MemoryUsage))
            RefreshMemoryUsage();
        if (flags.HasFlag(SystemInfoRefreshFlags.UiSettings))
            RefreshUiSettings();
    }

    /// <inheritdoc />
    public override string ToString()
    {
        var sb = new StringBuilder();

        sb.AppendLine($"    Machine: {System.Environment.MachineName}");
        sb.AppendLine($"    Manufacturer: {this.Manufacturer}");
        sb.AppendLine($"    Model: {this.Model}");

        // A null Processors or a null physical count prints the unknown text. The performance-core
        // part is left out entirely when that count is null.
        string physCores = Processors?.PhysicalCoreCount is { } physCount ? $"{physCount} physical" : "Unknown number of physical cores";
        string perfCores = Processors?.PerformanceCoreCount is { } perfCount ? $", {perfCount} performance" : string.Empty;
        // With Processors null, the logical count interpolates as an empty string, e.g.
        // "Processors:  logical, Unknown number of physical cores".
        sb.AppendLine($"    Processors: {Processors?.LogicalCoreCount} logical, {physCores}{perfCores}");

        if (this.Memory is not null)
        {
            // The installed size is humanized with no decimals. P0 multiplies by 100 and rounds,
            // so 0.254 prints as 25% (spacing depends on culture).
            sb.AppendLine($"    Memory: {Memory?.Installed.Humanize("0")} ({Memory?.FreePercent:P0} free)");
            // Invariant culture with up to two decimals, so the decimal separator is a period
            // whatever the user's locale.
            sb.AppendLine($"    Available physical memory: {Memory?.FreePhysical.Humanize("0.##", System.Globalization.CultureInfo.InvariantCulture)}");
        }
        else
        {
            sb.AppendLine($"    Memory: Unknown");
            sb.AppendLine($"    Available physical memory: Unknown");
        }

        // One line per adapter, and none when the list is empty.
        foreach (var adapter in this.DisplayAdapters)
            sb.AppendLine($"    Display adapter: {adapter.Name} (driver version {adapter.DriverVersion})");

        // Append rather than AppendLine, so the text has no trailing newline. The enum value is
        // humanized into sentence case.
        sb.Append($"    Hardware acceleration: {this.GpuAccelerationStatus.Humanize(LetterCasing.Sentence)}");
        return sb.ToString();
    }

    /// <summary>
    /// Refreshes the number of processors.
    /// </summary>
    public virtual void RefreshProcessor()
    {
        // Default implementation just provides processor count via Environment.ProcessorCount.
        this.Processors = new ProcessorInfo
        {
            PhysicalCoreCount = null,
            LogicalCoreCount = Environment.ProcessorCount
        };
    }

    /// <inheritdoc />
    public virtual Task RefreshDisplayAdapters()
        => Task.CompletedTask;

    /// <inheritdoc />
    public virtual void RefreshUiSettings()
    {
        // Fixed fallbacks that do not read the OS: a 10 by 10 rectangle and 250 ms.
        DoubleClickSize = new Size(10f, 10f);
        DoubleClickTime = TimeSpan.FromMilliseconds(250);
    }

    #endregion

    #region Properties

    /// <summary>
    /// Gets a reference to the system keyboard interface.
    /// </summary>
    /// <remarks>
    /// Returns <see langword="null"/> if the current OS doesn't support a system keyboard.
    /// </remarks>
    public IKeyboard? Keyboard
    {
        get => _keyboard;
        protected set => Notifier.SetProperty(ref _keyboard, value);
    }

    /// <summary>
    /// Gets an object that contains information about total and free space available on the user's
    /// computer.
    /// </summary>
    public SystemMemoryInfo? Memory
    {
        get => _memory;
        protected set => Notifier.SetProperty(ref _memory, value);
    }

    /// <summary>
    /// Gets an object that contains information about users processor(s).
    /// </summary>
    public ProcessorInfo? Processors
    {
        get => _processor;
        protected set => Notifier.SetProperty(ref _processor, value);
    }

    /// <summary>
    /// Gets the name of the operating system platform where OblaRo is executing.
    /// </summary>
    /// <remarks>
    /// This can be the title of a Windows release, such as Windows XP, Windows Vista, Windows 7, etc.
    /// </remarks>
    public string? PlatformName
    {
        get => _platformName;
        protected set => Notifier.SetProperty(ref _platformName, value);
    }

    /// <summary>
    /// Gets the name of the user's file manager.
    /// </summary>
    public string? FileManagerName
    {
        get => _fileManagerName;
        protected set => Notifier.SetProperty(ref _fileManagerName, value);
    }

    /// <summary>
    /// Gets the name of the user's preferred web browser.
    /// </summary>
    public string? WebBrowserName
    {
        get => _webBrowserName;
        protected set => Notifier.SetProperty(ref _webBrowserName, value);
    }

    /// <summary>
    /// Gets a key that uniquely identifies this machine.
    /// </summary>
    public string? HardwareFingerprint { get; }

    /// <summary>
    /// Gets the computer manufacturer.
    /// </summary>
    public string? Manufacturer
    {
        get => _manufacturer;
        protected set => Notifier.SetProperty(ref _manufacturer, value);
    }

    /// <summary>
    /// Gets the computer model.
    /// </summary>
    public string? Model
    {
        get => _model;
        protected set => Notifier.SetProperty(ref _model, value);
    }

    /// <summary>
    /// Gets the maximum size of the double-click rectangle, within the user double-clicks twice for
    /// the OS to raise a double-click event instead of two single-clicks.
    /// </summary>
    public Size DoubleClickSize
    {
        get => _doubleClickSize;
        protected set => Notifier.SetProperty(ref _doubleClickSize, value);
    }

    /// <summary>
    /// Gets the maximum time between mouse button clicks for a double-click.
    /// </summary>
    public TimeSpan DoubleClickTime
    {
        get => _doubleClickTime;
        protected set => Notifier.SetProperty(ref _doubleClickTime, value);
    }

    /// <inheritdoc />
    public GpuAccelerationStatus GpuAccelerationStatus
    {
        get => _gpuAccelerationStatus;
        protected set => Notifier.SetProperty(ref _gpuAccelerationStatus, value);
    }

    /// <inheritdoc />
    public virtual IGpuPreferenceStore? GpuPreferences => null;

    /// <inheritdoc />
    public abstract void RefreshPlatformName();

    /// <inheritdoc />
    public abstract void RefreshFileManagerName();

    /// <inheritdoc />
    public abstract void RefreshMemoryUsage();

    /// <inheritdoc />
    public abstract void RefreshGpuAccelerationStatus();

    /// <inheritdoc />
    public abstract void RefreshDisplays();

    /// <inheritdoc />
    public abstract void RefreshBrowserName();

    /// <inheritdoc />
    public abstract IReadOnlyObservableList<IDisplay> Displays { get; }

    /// <inheritdoc />
    public abstract IReadOnlyObservableList<DisplayAdapterInfo> DisplayAdapters { get; }

    #endregion
}
