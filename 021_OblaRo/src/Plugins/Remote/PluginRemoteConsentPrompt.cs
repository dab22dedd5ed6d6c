/*
 * Asks the user in a message dialog on the UI thread whether an MCP client may read the case,
 * resolving true only for a Yes result. RequestAsync hands the dialog work to the dispatcher, and
 * BuildMessage supplies its text from the client and case names.
 */
using System.Threading;
using OblaRo.Services;
using OblaRo.Threading;
using OblaRo.ViewModels;

namespace OblaRo.Plugins.Remote;

/// <summary>
/// The sidecar's connection prompt as the app's message dialog, marshalled to the UI thread.
/// Registered as a singleton under <see cref="IPluginRemoteConsent"/>.
/// </summary>
[ServiceRegistration(CreationPolicy.Singleton, new[] { typeof(IPluginRemoteConsent) })]
public sealed class PluginRemoteConsentPrompt(Lazy<INavigationService> navigation, Lazy<IMainThreadDispatcher> dispatcher) : IPluginRemoteConsent
{
    // The cancellation token goes only to the dispatcher call.
    public Task<bool> RequestAsync(string? clientName, string? caseName, CancellationToken cancellationToken) =>
        dispatcher.Value.InvokeAsync(
            async () =>
            {
                // An icon message box with no owner.
                IMessageBoxViewModel dialog = navigation.Value.CreateMessageDialog();
                dialog.Icon = MessageBoxIcon.Question;
                // Only a Yes result counts as consent, so any other way of closing the dialog
                // denies.
                return await dialog.ShowDialog(BuildMessage(clientName, caseName), "MCP Server", "Allow", "Deny") == DialogResult.Yes;
            },
            cancellationToken);

    public static string BuildMessage(string? clientName, string? caseName)
    {
        string client = Capitalize(clientName!);
        // A null caseName picks wording that warns access carries over to the next case opened.
        string head = caseName is null
            ? $"{client} is asking to connect to OblaRo. No case is open; it will be able to read whichever case you open next."
            : $"{client} is asking to read the case \"{caseName}\".";
        return head + Str.Nl2 +
            $"If you allow it, {client} can read the case's records, transcripts and media files, and write files into the case's reports folder — the same as an extension with those permissions. What it reads goes to the assistant and its provider, so it leaves this computer." + Str.Nl2 +
            "Allow for this session? Every call is written to the Extensions folder's _oblaro/mcp-calls.log.";
    }

    // Upper-cases only the first character: "claude code" becomes "Claude code".
    private static string Capitalize(string text) => text.Length != 0 ? char.ToUpperInvariant(text[0]) + text[1..] : text;
}
