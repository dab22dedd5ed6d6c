using System.Threading.Tasks;
using OblaRo.Data;
using OblaRo.Threading;

namespace OblaRo.Services;

/// <summary>
/// A case is open only between a successful OpenCase and the next CloseCase; IsCaseOpen reflects
/// that state.
/// </summary>
public interface ICaseProvider : ICaseContextSource
{
    /// <summary>
    /// Returns false when the case cannot be opened; status receives progress meanwhile.
    /// </summary>
    Task<bool> OpenCase(string casePath, IExecutionStatus status);
    Task<bool> CloseCase();
    Task CloseAbandonedCase();
    // Returns whether the failure was handled (a custom state is displayed). Otherwise the caller
    // should fall back on the standard data-error display.
    bool ReportUnavailable(DatabaseUnavailableException cause);
    // Displays the failure the most recent open could not be explained by: the captured cause if any, else the
    // persisted record. No effect when the last open did not fail with an explainable cause, and none while a
    // result is already displayed.
    Task ShowUnavailableDialog();
    bool IsCaseOpen { get; }
}
