using System.Threading;
using System.Threading.Tasks;

namespace OblaRo.Plugins.Remote;

// How a connecting client gets in: the app shows its own confirmation dialog, naming the client and
// the open case, and grants only on the subscriber's answer.
public interface IPluginRemoteConsent
{
    /// <summary>
    /// Resolves true only on the user's answer in the app's dialog; caseName is null with no case
    /// open.
    /// </summary>
    Task<bool> RequestAsync(string clientName, string? caseName, CancellationToken cancellationToken);
}
