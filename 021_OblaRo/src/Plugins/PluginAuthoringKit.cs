using System.Text;
using System.Text.RegularExpressions;

namespace OblaRo.Plugins;

/// <summary>
/// The authoring kit kept in the plugin folder for people and coding agents writing extensions:
/// the api's typings and a guide, the installed extensions' status, and the logs of the last
/// runs. It lives in a reserved folder the registry never loads as an extension.
/// </summary>
public static class PluginAuthoringKit
{
    /// <summary>The reserved folder, inside the plugin folder.</summary>
    public const string FolderName = "_oblaro";

    private static readonly object LogLock = new();
    private static readonly Regex Signature = new(@"^(?<name>\w+)\((?<params>[^)]*)\)");
    private static readonly Regex Identifier = new(@"^\w+");

    /// <summary>Whether a folder of the plugin folder is the kit's rather than an extension.</summary>
    public static bool IsReservedFolder(string? folderName) =>
        string.Equals(folderName, FolderName, StringComparison.OrdinalIgnoreCase);

    /// <summary>Whether <paramref name="path"/> lies in the kit's folder.</summary>
    public static bool IsInReservedFolder(string pluginsFolder, string path)
    {
        var relative = Path.GetRelativePath(pluginsFolder, path);
        var first = relative.Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)[0];
        return IsReservedFolder(first);
    }

    /// <summary>The kit's files, by path relative to the plugin folder.</summary>
    public static IReadOnlyDictionary<string, string> BuildFiles() => new Dictionary<string, string>
    {
        [Path.Combine(FolderName, "oblaro.d.ts")] = BuildTypings(),
        [Path.Combine(FolderName, "README.md")] = BuildGuide(),
    };

    /// <summary>Writes the kit's files where they are missing or out of date.</summary>
    public static void EnsureCurrent(string pluginsFolder)
    {
        foreach (var (relativePath, content) in BuildFiles())
        {
            var path = Path.Combine(pluginsFolder, relativePath);
            if (File.Exists(path) && File.ReadAllText(path) == content)
                continue;
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, content);
        }
    }

    /// <summary>Writes the installed extensions and their states to status.md.</summary>
    public static void WriteStatus(string pluginsFolder, IReadOnlyList<InstalledPlugin> plugins)
    {
        var text = new StringBuilder("# Installed extensions\n\n");
        if (plugins.Count == 0)
            text.Append("None.\n");
        foreach (var plugin in plugins)
        {
            text.Append($"- {plugin.Name} ({plugin.Id}, {Path.GetFileName(plugin.Folder)}): {plugin.State}");
            if (!string.IsNullOrWhiteSpace(plugin.Error))
                text.Append(" — ").Append(plugin.Error.ReplaceLineEndings(" "));
            text.Append('\n');
        }

        Write(pluginsFolder, "status.md", text.ToString());
    }

    /// <summary>
    /// Writes the last run of <paramref name="id"/> to runs/&lt;id&gt;.log: where it ran from,
    /// how it ended, its result and its console.
    /// </summary>
    public static void WriteRunLog(string pluginsFolder, string id, string source, bool succeeded, string output,
        IReadOnlyList<string> consoleLines, TimeSpan elapsed)
    {
        var text = new StringBuilder();
        text.Append($"{DateTime.Now:yyyy-MM-dd HH:mm:ss} — run from {source}: {(succeeded ? "succeeded" : "failed")} in {elapsed.TotalSeconds:0.###} s\n\n");
        text.Append(succeeded ? "## Result\n\n" : "## Error\n\n").Append(output).Append("\n\n## Console\n\n");
        foreach (var line in consoleLines)
            text.Append(line).Append('\n');

        Write(pluginsFolder, Path.Combine("runs", PluginZipBuilder.CleanEntryName(id + ".log")), text.ToString());
    }

    /// <summary>Adds a row for one call to mcp-calls.log.</summary>
    public static void AppendCallLog(string pluginsFolder, string id, string source, bool succeeded, string firstLine,
        TimeSpan elapsed)
    {
        var row = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss}\t{id}\t{source}\t{(succeeded ? "ok" : "error")}\t{elapsed.TotalMilliseconds:0} ms\t{firstLine}\n";
        lock (LogLock)
        {
            var path = Path.Combine(pluginsFolder, FolderName, "mcp-calls.log");
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.AppendAllText(path, row);
        }
    }

    /// <summary>The guide to writing an extension, as markdown.</summary>
    public static string BuildGuide()
    {
        var text = new StringBuilder();
        text.Append("# Writing an OblaRo extension\n\n");
        text.Append("An extension is a folder in this plugin folder holding a `manifest.json` and the script it names as `main`. ");
        text.Append("Its reports appear in the Reports menu. `oblaro.d.ts` beside this guide types the api.\n\n");
        text.Append("## The sandbox\n\n");
        text.Append("- Scripts run as strict JavaScript in an embedded engine: there is no DOM, no network, no file system and no `require`.\n");
        text.Append($"- A run stops after its time limit (30 s unless the host gives another), at {PluginSession.MemoryLimitBytes / (1024 * 1024)} MB of memory, and at a call depth of 128; none of these can be caught.\n");
        text.Append($"- A returned promise is given a moment to settle; results are shown as JSON, cut at {PluginSession.DefaultResultLimit:N0} characters.\n");
        text.Append("- An area of `oblaro` is present only when the manifest's `permissions` grant it: ");
        text.Append(string.Join(", ", PluginPermissionNames.All.Order(StringComparer.Ordinal).Select(p => $"`{p}`"))).Append(".\n");
        text.Append("- Bundled libraries load with `oblaro.lib.load(name)`: ");
        text.Append(string.Join(", ", PluginEnvironment.LibraryNames.Select(n => $"`{n}`"))).Append(".\n\n");
        text.Append("## Things that are easy to get wrong\n\n");
        text.Append("- Records are plain objects; pass a record, its id or its barcode wherever a record is taken.\n");
        text.Append("- Times are seconds and dates are ISO strings.\n");
        text.Append("- `oblaro.case` reads are synchronous and return copies; changing them changes nothing in the case.\n");
        text.Append("- Bytes are `Uint8Array`s. For a picture going into a PDF render it as `format: 'jpeg'`.\n");
        text.Append("- Files are saved only into the extension's own output folder, by a relative name; a taken name gets \" (2)\".\n\n");
        text.Append("## The api\n\n");
        foreach (var doc in PluginApiDocs.All)
            text.Append(doc.IsArea ? $"\n### {doc.Key}\n\n{doc.Value}\n\n" : $"- `{doc.Key}` — {doc.Value}\n");
        return text.ToString();
    }

    /// <summary>
    /// Typings of the api, from its reference: an area is an object, a member with a call
    /// signature a function, anything else a value.
    /// </summary>
    private static string BuildTypings()
    {
        var text = new StringBuilder("// OblaRo extension api " + PluginEnvironment.ApiVersion + ". Generated; do not edit.\n\n");
        WriteMembers(text, "oblaro", "declare const oblaro: ", 0);
        text.Append(";\n");
        return text.ToString();
    }

    private static void WriteMembers(StringBuilder text, string path, string head, int depth)
    {
        var indent = new string(' ', depth * 4);
        text.Append(indent).Append(head).Append("{\n");
        var children = PluginApiDocs.All
            .Where(d => d.Key.StartsWith(path + ".", StringComparison.Ordinal) && d.Key.IndexOf('.', path.Length + 1) < 0);
        foreach (var child in children)
        {
            var name = child.Key[(path.Length + 1)..];
            text.Append(indent).Append("    /** ").Append(child.Value.Replace("*/", "* /")).Append(" */\n");
            var signature = Signature.Match(child.Value);
            if (PluginApiDocs.All.Any(d => d.Key.StartsWith(child.Key + ".", StringComparison.Ordinal)))
            {
                WriteMembers(text, child.Key, name + ": ", depth + 1);
                text.Append(";\n");
            }
            else if (signature.Success && signature.Groups["name"].Value == name)
            {
                var parameters = signature.Groups["params"].Value
                    .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                    .Select(p => (Identifier.Match(p).Value, p.Contains('?')))
                    .Where(p => p.Item1.Length > 0)
                    .Select(p => p.Item1 + (p.Item2 ? "?" : "") + ": any");
                text.Append(indent).Append($"    {name}({string.Join(", ", parameters)}): any;\n");
            }
            else
            {
                text.Append(indent).Append($"    {name}: any;\n");
            }
        }

        text.Append(indent).Append('}');
    }

    private static void Write(string pluginsFolder, string relativePath, string content)
    {
        var path = Path.Combine(pluginsFolder, FolderName, relativePath);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, content);
    }
}
