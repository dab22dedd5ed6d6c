using System.Diagnostics.CodeAnalysis;
using System.Threading.Tasks;
using OblaRo.Threading;

namespace OblaRo.Services;

/// <summary>
/// The application-shell service: start/stop lifecycle, build version, the main-thread
/// dispatcher, and busy/state tracking.
/// </summary>
public interface IAppContext : INotify
{
    /// <summary>
    /// Startup and Shutdown bracket the app lifetime; the Is* flags report which phase it is in.
    /// </summary>
    Task Startup();
    /// <summary>
    /// userInitiatedShutdown tells a user-requested exit apart from any other.
    /// </summary>
    Task Shutdown(bool userInitiatedShutdown);

    /// <summary>
    /// Null when no build version is available.
    /// </summary>
    System.Version? Version { get; }
    string? VersionSuffix { get; }

    IMainThreadDispatcher MainThreadDispatcher { get; }

    bool IsBusy { get; }
    bool IsStartingUp { get; }
    bool IsShuttingDown { get; }
    bool IsStarted { get; }
}
