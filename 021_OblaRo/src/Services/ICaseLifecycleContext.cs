using System.Threading.Tasks;
using OblaRo.Threading;

namespace OblaRo.Services;

/// <summary>
/// Open/close of an individual OblaRo case.
/// </summary>
public interface ICaseLifecycleContext : ICaseContextSource, IReferenceCounter
{
    /// <summary>
    /// Whether the case context is automatically closed when its last reference is removed.
    /// </summary>
    bool CloseOnLastReferenceRemoved { get; set; }

    /// <summary>
    /// Whether a case is currently open.
    /// </summary>
    bool IsOpen { get; }

    /// <summary>
    /// Opens the case context.
    /// </summary>
    Task Open(IExecutionStatus status);

    /// <summary>
    /// Closes the case context.
    /// </summary>
    Task Close();
}
