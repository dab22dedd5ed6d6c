using System.Text.RegularExpressions;

namespace OblaRo.Plugins.Remote;

/// <summary>
/// OpenAI Codex's ~/.codex/config.toml — its own format, not JSON — and the ChatGPT
/// desktop app that shares the file.
/// </summary>
/// <remarks>
/// The mcp_servers.oblaro table is edited line by line: comments and every other server
/// in the file survive, which a TOML parser would not keep.
/// </remarks>
public static class CodexConfig
{
    /// <summary>
    /// This is the exact header written; OurHeader also accepts hand-edited spacing and a quoted
    /// name.
    /// </summary>
    public const string TableHeader = "[mcp_servers.oblaro]";

    /// <summary>%USERPROFILE%\.codex\config.toml — under HOME on macOS and Linux.</summary>
    public static string ConfigPath() => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".codex", "config.toml");

    /// <summary>The table's lines: its header and the sidecar's command.</summary>
    public static string[] TableLines(string sidecarPath) => [TableHeader, "command = " + McpClientRecipes.TomlLiteral(sidecarPath)];

    // Our table's header, tolerating the spacing and the quoted forms a hand edit leaves.
    private static readonly Regex OurHeader = new(@"^\s*\[\s*mcp_servers\s*\.\s*""?oblaro""?\s*\]\s*(#.*)?$", RegexOptions.Compiled);
    // Any other table's header, which ends our table's extent.
    private static readonly Regex AnyHeader = new(@"^\s*\[", RegexOptions.Compiled);
    // `command = ...` on a line of its own, which is all OblaRo writes on ours.
    private static readonly Regex CommandLine = new(@"^\s*command\s*=\s*(.+?)\s*$", RegexOptions.Compiled);

    /// <summary>Writes the table, preserving every comment and other line; returns the text written.</summary>
    public static string Write(string configPath, string sidecarPath)
    {
        string existing = File.Exists(configPath) ? File.ReadAllText(configPath) : "";
        // The file keeps its own line endings.
        string newline = existing.Contains("\r\n") ? "\r\n" : existing.Contains('\n') ? "\n" : Environment.NewLine;
        // Splitting on '\n' and trimming '\r' handles both LF and CRLF files.
        List<string> lines = existing.Length == 0
            ? []
            : existing.Split('\n').Select(l => l.TrimEnd('\r')).ToList();
        // Without this, a file ending in a newline would gain an extra blank line on every write.
        if (lines.Count > 0 && lines[^1].Length == 0)
        {
            lines.RemoveAt(lines.Count - 1); // Split's empty tail after the final EOL
        }

        string[] table = TableLines(sidecarPath);

        // Only the first matching header is replaced; any later duplicate is left alone.
        int start = lines.FindIndex(l => OurHeader.IsMatch(l));
        if (start >= 0)
        {
            // A present table is replaced in place and nothing else moves.
            int end = start + 1;
            // The table extends until the next header line, or to the end of the file.
            while (end < lines.Count && !AnyHeader.IsMatch(lines[end]))
            {
                end++;
            }
            // The table's trailing blank and comment lines are kept: they may belong to the next table.
            int trimmed = end;
            // The table's own header line always stays in the removed range, so trimmed never
            // drops below start + 1.
            while (trimmed > start + 1 && (string.IsNullOrWhiteSpace(lines[trimmed - 1]) || lines[trimmed - 1].TrimStart().StartsWith('#')))
            {
                trimmed--;
            }
            // Example: header at 4, next header at 9, lines 7 and 8 blank, so lines 4 to 6 are
            // removed and the two new lines go in at 4.
            lines.RemoveRange(start, trimmed - start);
            lines.InsertRange(start, table);
        }
        else
        {
            // Trailing blank lines are dropped so exactly one blank line separates the appended
            // table from the last content.
            while (lines.Count > 0 && string.IsNullOrWhiteSpace(lines[^1]))
            {
                lines.RemoveAt(lines.Count - 1);
            }
            if (lines.Count > 0)
            {
                lines.Add("");
            }
            lines.AddRange(table);
        }

        // The text always ends with a newline, in the file's own style.
        string updated = string.Join(newline, lines) + newline;
        Directory.CreateDirectory(Path.GetDirectoryName(configPath)!);
        File.WriteAllText(configPath, updated, new System.Text.UTF8Encoding(false)); // TOML is UTF-8, no BOM
        return updated;
    }

    /// <summary>The file carries oblaro's table and its command is this build's sidecar.</summary>
    public static bool IsWritten(string configPath, string sidecarPath)
    {
        try
        {
            if (!File.Exists(configPath))
            {
                return false;
            }
            string[] lines = File.ReadAllLines(configPath);
            int start = Array.FindIndex(lines, OurHeader.IsMatch);
            if (start < 0)
            {
                return false;
            }
            // Only the oblaro table's own lines are searched, so another server's command cannot
            // match.
            for (int i = start + 1; i < lines.Length && !AnyHeader.IsMatch(lines[i]); i++)
            {
                Match match = CommandLine.Match(lines[i]);
                if (match.Success)
                {
                    // An unreadable value makes ParseTomlString return null, which never equals a
                    // path, so the result is false.
                    return string.Equals(ParseTomlString(match.Groups[1].Value), sidecarPath, StringComparison.OrdinalIgnoreCase);
                }
            }
            return false;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>A TOML string's value: basic "..." (escapes resolved) or literal '...'.</summary>
    internal static string? ParseTomlString(string text)
    {
        // A literal string has no escapes; its value ends at the next single quote.
        if (text.Length >= 2 && text[0] == '\'')
        {
            int end = text.IndexOf('\'', 1);
            // Without a closing quote the value is null.
            return end > 0 ? text[1..end] : null;
        }
        if (text.Length >= 2 && text[0] == '"')
        {
            System.Text.StringBuilder basic = new();
            for (int i = 1; i < text.Length; i++)
            {
                char c = text[i];
                if (c == '"')
                {
                    return basic.ToString();
                }
                if (c == '\\' && i + 1 < text.Length)
                {
                    // Only \" and \\ are written, and either way the escaped character is itself.
                    basic.Append(text[++i]);
                    continue;
                }
                basic.Append(c);
            }
        }
        // An unterminated basic string or an unquoted value also gives null.
        return null;
    }
}
