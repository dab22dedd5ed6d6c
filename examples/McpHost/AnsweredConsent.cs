using OblaRo.Plugins.Remote;

namespace OblaRo.Examples.McpHost;

/// <summary>
/// The app's consent prompt, answered from the command line: the question the app's dialog asks is
/// written out with the answer given by <c>--consent</c>.
/// </summary>
sealed class AnsweredConsent(bool allow) : IPluginRemoteConsent
{
    public Task<bool> RequestAsync(string clientName, string? caseName, CancellationToken cancellationToken)
    {
        Console.WriteLine(PluginRemoteConsentPrompt.BuildMessage(clientName, caseName));
        Console.WriteLine(allow ? "Allowed (--consent yes)." : "Denied (--consent no).");
        return Task.FromResult(allow);
    }
}
