using System.Threading;
using System.Threading.Tasks;

namespace OblaRo.Services.UnifiedSearch;

/// <summary>
/// On-device language-model generation (Apple Foundation Models on macOS 26 or later).
/// Lifecycle methods (prewarm, dispose) live on platform-local plumbing, not on this interface.
/// </summary>
public interface ILocalLanguageService
{
    /// <summary>True when the model is currently ready.</summary>
    bool IsAvailable { get; }

    /// <summary>
    /// Human-readable reason the service is not ready (renderer not built, or the model
    /// reporting unavailable). Null when IsAvailable is true.
    /// </summary>
    string UnavailableReason { get; }

    /// <summary>
    /// Generates constrained decodable output against schemaJson.
    /// </summary>
    Task<string> GenerateStructured(string instructions, string prompt, string schemaJson, CancellationToken ct);
}
