namespace OblaRo.Plugins.Remote;

/// <summary>One client's "Use with your AI" block: a name and its commands to copy.</summary>
public sealed record McpClientRecipe(string Client, string Text);

/// <summary>The client blocks on the MCP server settings page, for the installed sidecar's path.</summary>
public static class McpClientRecipes
{
    /// <summary>Why the command-line section leads with apps rather than clients.</summary>
    public const string NotReachableFromTheWeb = "ChatGPT on the web, Claude.ai and Claude Desktop's custom connectors reach only remote servers; OblaRo's server runs on this computer, so it is for desktop apps and command-line assistants.";

    /// <summary>
    /// Claude Code, Codex CLI and Gemini CLI — each one command that registers the sidecar.
    /// Each command is one line to paste.
    /// </summary>
    public static IReadOnlyList<McpClientRecipe> All(string sidecarPath) =>
    [
        new("Claude Code", ClaudeDesktopConfig.ClaudeCodeCommand(sidecarPath)),
        new("Codex CLI", "codex mcp add oblaro -- " + ShellQuote(sidecarPath)),
        new("Gemini CLI", "gemini mcp add -s user oblaro " + ShellQuote(sidecarPath)),
    ];

    /// <summary>Every block's command, one per line.</summary>
    public static string CommandBlock(string sidecarPath) => string.Join(Environment.NewLine, All(sidecarPath).Select(r => r.Text));

    /// <summary>Quotes a path with spaces for a command line.</summary>
    public static string ShellQuote(string path) => path.Contains(' ') || path.Contains('"') ? "\"" + path.Replace("\"", "\\\"") + "\"" : path;

    /// <summary>A path as a TOML string: a literal '...' string, or an escaped basic string when the path holds a single quote.</summary>
    public static string TomlLiteral(string path) => path.Contains('\'') ? "\"" + path.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"" : "'" + path + "'";
}
