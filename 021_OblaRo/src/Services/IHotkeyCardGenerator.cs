using OblaRo.Threading;

namespace OblaRo.Services;

/// <summary>
/// Produces a printable hotkey reference for the platform the application runs on.
/// </summary>
public interface IHotkeyCardGenerator
{
    // Writes a one-page hotkey reference for the current platform to outputPdfPath.
    // status receives state, progress and messages describing the generation.
    void Generate(string outputPdfPath, IExecutionStatus status);
}
