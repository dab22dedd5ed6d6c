using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace OblaRo.Plugins.Remote;

/// <summary>
/// Claude Desktop's claude_desktop_config.json, through <see cref="JsonMcpConfig"/> (the same
/// mcpServers shape Cursor uses): mcpServers.oblaro with the sidecar's command.
/// </summary>
/// <remarks>
/// The file's other entries are kept. A file that is not valid JSON or not a JSON object is not
/// edited: the parse error is surfaced to the caller.
/// </remarks>
public static class ClaudeDesktopConfig
{
    public const string ServerName = "oblaro";

    /// <summary>The sidecar's file name: "oblaro-mcp.exe" on Windows, "oblaro-mcp" elsewhere.</summary>
    public static string SidecarFileName => RuntimeInformation.IsOSPlatform(OSPlatform.Windows)
        ? "oblaro-mcp.exe"
        : "oblaro-mcp";

    /// <summary>The sidecar's path in the install folder.</summary>
    public static string SidecarPath(string installFolder) => Path.Combine(installFolder, SidecarFileName);

    /// <summary>
    /// Claude Desktop's config file: under %APPDATA% on Windows, under
    /// ~/Library/Application Support elsewhere.
    /// </summary>
    public static string DesktopConfigPath()
    {
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Claude", "claude_desktop_config.json");
        }
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Library", "Application Support", "Claude", "claude_desktop_config.json");
    }

    /// <summary>The Claude Code command that registers OblaRo for the user scope.</summary>
    public static string ClaudeCodeCommand(string sidecarPath) => "claude mcp add --scope user " + ServerName + " -- " + Quote(sidecarPath);

    /// <summary>
    /// Quoting is applied only when the path holds a space or a double quote; a double quote inside
    /// is escaped as \".
    /// </summary>
    private static string Quote(string path) => path.Contains(' ') || path.Contains('"') ? "\"" + path.Replace("\"", "\\\"") + "\"" : path;

    /// <summary>Writes the oblaro entry into mcpServers, preserving its other entries and the rest of the file.</summary>
    public static string Write(string configPath, string sidecarPath)
    {
        // args is written as an empty array rather than left out.
        JsonObject entry = new()
        {
            ["command"] = sidecarPath,
            ["args"] = new JsonArray(),
        };
        return JsonMcpConfig.Write(configPath, "mcpServers", entry);
    }

    /// <summary>The file carries an entry whose command is this build's sidecar.</summary>
    public static bool IsWritten(string configPath, string sidecarPath) => JsonMcpConfig.IsWritten(configPath, "mcpServers", sidecarPath);
}
