using System.Runtime.InteropServices;
using System.Text.Json.Nodes;

namespace OblaRo.Plugins.Remote;

/// <summary>One client OblaRo registers itself with: Claude Desktop's JSON file, Cursor's, VS Code's mcp.json, or Codex's TOML table.</summary>
public sealed class McpClientConfig
{
    /// <summary>
    /// Each part is a delegate so every client supplies its own file location and format.
    /// </summary>
    private readonly Func<string> _configPath;
    private readonly Func<string, string, string> _write;
    private readonly Func<string, string, bool> _isWritten;

    /// <param name="client">The client's name as the settings page shows it.</param>
    /// <param name="configPath">The file the client reads OblaRo from on this machine.</param>
    /// <param name="write">Writes the oblaro entry into the file, keeping the client's other servers and settings, and returns the text written.</param>
    /// <param name="isWritten">True when the file carries an entry pointing at this build's sidecar.</param>
    internal McpClientConfig(
        string client,
        Func<string> configPath,
        Func<string, string, string> write,
        Func<string, string, bool> isWritten)
    {
        Client = client;
        _configPath = configPath;
        _write = write;
        _isWritten = isWritten;
    }

    public string Client { get; }

    public string ConfigPath() => _configPath();

    public string Write(string configPath, string sidecarPath) => _write(configPath, sidecarPath);

    public bool IsWritten(string configPath, string sidecarPath) => _isWritten(configPath, sidecarPath);
}

/// <summary>The local clients that can reach OblaRo, each through the entry its format wants.</summary>
/// <remarks>
/// ChatGPT on the web, Claude.ai and Claude Desktop's custom connectors reach only remote
/// servers, so they are not listed: OblaRo's server runs on this computer.
/// </remarks>
public static class McpClientConfigs
{
    public const string ServerName = "oblaro";

    /// <summary>Claude Desktop, the ChatGPT desktop app (Codex's file), VS Code and Cursor.</summary>
    public static IReadOnlyList<McpClientConfig> All => [ClaudeDesktop, ChatGptDesktop, VsCode, Cursor];

    /// <summary>
    /// Claude Desktop and Cursor both write under mcpServers; VS Code writes under servers with a
    /// type of "stdio".
    /// </summary>
    public static readonly McpClientConfig ClaudeDesktop = new("Claude Desktop", ClaudeDesktopConfig.DesktopConfigPath, ClaudeDesktopConfig.Write, ClaudeDesktopConfig.IsWritten);

    /// <summary>The ChatGPT desktop app shares Codex's ~/.codex/config.toml.</summary>
    public static readonly McpClientConfig ChatGptDesktop = new("ChatGPT Desktop", CodexConfig.ConfigPath, CodexConfig.Write, CodexConfig.IsWritten);

    /// <summary>VS Code's user-profile mcp.json, which Copilot reads.</summary>
    public static readonly McpClientConfig VsCode = new("VS Code Copilot", VsCodeConfigPath, (path, sidecar) => JsonMcpConfig.Write(path, "servers", new JsonObject
    {
        ["type"] = "stdio",
        ["command"] = sidecar,
    }), (path, sidecar) => JsonMcpConfig.IsWritten(path, "servers", sidecar));

    /// <summary>Cursor's ~/.cursor/mcp.json, which uses the same mcpServers shape as Claude Desktop's file.</summary>
    public static readonly McpClientConfig Cursor = new("Cursor", CursorConfigPath, (path, sidecar) => JsonMcpConfig.Write(path, "mcpServers", new JsonObject
    {
        ["command"] = sidecar,
    }), (path, sidecar) => JsonMcpConfig.IsWritten(path, "mcpServers", sidecar));

    /// <summary>
    /// Off Windows this is the macOS location; Linux uses the same path under the home folder.
    /// </summary>
    public static string VsCodeConfigPath()
    {
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Code", "User", "mcp.json");
        }
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Library", "Application Support", "Code", "User", "mcp.json");
    }

    /// <summary>
    /// The same path on every platform, under the user's home folder.
    /// </summary>
    public static string CursorConfigPath() => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".cursor", "mcp.json");
}
