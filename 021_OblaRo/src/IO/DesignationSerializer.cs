/*
 * Turns a designation script into text lines and reads such lines back. SerializeLines goes
 * through the script's children in order. It writes a bracketed script, transcript or highlighter
 * header only when that value changes from the previous written designation, then one page/line
 * range line for each designation. The parse and Is… checks accept a line only when the whole
 * trimmed line is a single [tag=value] pair, with case-insensitive tag names, via TryParseTag.
 * ContainsTag is looser and looks anywhere in the text for a known tag name between '[' and '='.
 */
using System.Runtime.CompilerServices;
using OblaRo.Collections;
using OblaRo.Models;

namespace OblaRo.IO;

public static class DesignationSerializer
{
    // === Serialize

    public static IReadOnlyArray<string> SerializeLines(DesignationScript script, DesignationSerializerOptions? options = null)
    {
        // Prepare
        if (script == null) { return ReadOnlyArray<string>.Empty; }

        // Only children whose attachment is a Designation with a deposition two parents up and a
        // Limit produce output; the check further down skips all others silently.
        var designations = script.Children.ReadOnly;
        DesignationScript? currentScript = null;
        Deposition? currentDeposition = null;
        // The current-header trackers start empty, so the first written designation always gets a
        // script and transcript header; the highlighter header appears when the id differs from
        // this starting 0.
        int currentHighlighterId = 0;
        options ??= DesignationSerializerOptions.Default;

        // Special case, if there are no designations, just return the script info
        if (designations.Count == 0)
        {
            // With no children, the result is just the script header line.
            return ReadOnlyArray.AsReadOnlyArrayOf(SerializeScriptIdName(script, options));
        }

        // Each designation needs to be written, but group it under common headers
        var result = new List<string>();
        foreach (var item in designations)
        {
            var des = item.Attachment as Designation;
            var depo = des?.Parent?.Parent;
            var lim = des?.Limit;

            if (script != null && depo != null && lim != null)
            {
                // Get designation parent keys
                var highlighterId = lim.HighlighterId;
                var scriptId = script.AutoId;
                var depoId = depo.AutoId;

                // Handle script header line
                if (scriptId != currentScript?.AutoId)
                {
                    currentScript = script;
                    currentDeposition = null;
                    currentHighlighterId = 0;
                    result.Add(SerializeScriptIdName(script, options));
                }

                // Handle transcript header line
                if (depoId != currentDeposition?.AutoId)
                {
                    currentDeposition = depo;
                    result.Add(SerializeDepositionId(depo, options));
                }

                // Handle highlighter header line
                if (highlighterId != currentHighlighterId)
                {
                    currentHighlighterId = highlighterId;
                    result.Add(SerializeHighlighterId(highlighterId, options));
                }

                // Handle designation line
                result.Add(SerializePageLineRange(lim.PageLineRange, options));
            }
        }

        return ReadOnlyArray.AsReadOnlyArray(result);
    }

    public static string SerializePageLineRange(PageLineRange range, DesignationSerializerOptions? options = null)
    {
        // Unlike SerializeLines, which falls back to Default, a null here uses a freshly
        // constructed options object.
        options ??= new DesignationSerializerOptions();
        var begin = options.LinePrefix + range.Begin.Page + options.PageLineSeparator + range.Begin.Line;
        var seperator = options.PageLineRangeSeparator;
        var end = range.End.Page + options.PageLineSeparator + range.End.Line + options.LineSuffix;

        return string.Concat(begin, seperator, end);
    }

    public static string SerializeScriptIdName(IScriptRecord? script, DesignationSerializerOptions? options = null)
    {
        return SerializeScriptIdName(script?.Id, script?.Name, options);
    }

    public static string SerializeScriptIdName(string? scriptId, string? scriptName = null, DesignationSerializerOptions? options = null)
    {
        // Trim drops the joining space when a part is missing: id "S1" with a null name gives
        // "[ID=S1]". With null options, no prefix or suffix is added.
        return $"{options?.LinePrefix}[ID={(scriptId + " " + scriptName).Trim()}]{options?.LineSuffix}";
    }

    public static string SerializeDepositionId(Deposition? deposition, DesignationSerializerOptions? options = null)
    {
        return SerializeDepositionId(deposition?.Id, options);
    }

    public static string SerializeDepositionId(string? depositionId, DesignationSerializerOptions? options = null)
    {
        return $"{options?.LinePrefix}[transcript={depositionId}]{options?.LineSuffix}";
    }

    public static string SerializeHighlighterId(Highlighter? highlighter, DesignationSerializerOptions? options = null)
    {
        // A null highlighter is written as id 0.
        return SerializeHighlighterId(highlighter?.Id ?? 0, options);
    }

    public static string SerializeHighlighterId(int highlighterId, DesignationSerializerOptions? options = null)
    {
        return $"{options?.LinePrefix}[hl={highlighterId}]{options?.LineSuffix}";
    }

    // === Parse

    public static bool TryParseHighlighter(string line, out Highlighter? highlighter, IReadOnlyArray<Highlighter> highlighters)
    {
        highlighter = null;
        string id = string.Empty;

        // Both "hl" and "highlighter" are accepted as tag names.
        if (!TryParseTag(line, "hl", out id!) && !TryParseTag(line, "highlighter", out id!)) { return false; }
        // A numeric value is matched only against Id, with no fallback to Description. Any other
        // value is matched against Description, ignoring case.
        if (int.TryParse(id, out var highlighterId))
        {
            highlighter = highlighters.FirstOrDefault(h => h.Id == highlighterId);
            return highlighter != null;
        }

        highlighter = highlighters.FirstOrDefault(h => id.Equals(h.Description, StringComparison.OrdinalIgnoreCase));
        return highlighter != null;
    }

    public static bool TryParseDeposition(string line, out Deposition? deposition, IReadOnlyArray<Deposition> depositions)
    {
        deposition = null;
        string id = string.Empty;

        if (!TryParseTag(line, "transcript", out id!)) { return false; }

        // The value is matched on Id first, ignoring case, and on Name only when no Id matches.
        deposition = depositions.FirstOrDefault(d => string.Equals(id, d.Id, StringComparison.OrdinalIgnoreCase));
        deposition ??= depositions.FirstOrDefault(d => string.Equals(id, d.Name, StringComparison.OrdinalIgnoreCase));
        return deposition != null;
    }

    public static bool TryParseScriptIdName(string line, out string id, out string name)
    {
        id = string.Empty;
        name = string.Empty;

        if (!TryParseTag(line, "id", out id!)) { return false; }

        // split id and name
        var spaceIndex = id.IndexOf(' ');
        // The value is split at its first space. "ABC Part 2" gives id "ABC" and name "Part 2",
        // while "ABC" leaves the name empty.
        if (spaceIndex > 0 && spaceIndex < id.Length - 1)
        {
            name = id[(spaceIndex + 1)..];
            id = id[0..spaceIndex];
        }

        return true;
    }

    // === Check

    static readonly string[] _tagNames = ["id", "hl", "highlighter", "transcript"];

    public static bool IsHighlighterTag(string line)
    {
        return TryParseTag(line, "hl", out _) || TryParseTag(line, "highlighter", out _);
    }

    public static bool IsScriptTag(string line)
    {
        return TryParseTag(line, "id", out _);
    }

    public static bool IsTranscriptTag(string line)
    {
        return TryParseTag(line, "transcript", out _);
    }

    /// <summary>
    /// Checks whether the specified text contains a tag in the format [tag=value].
    /// </summary>
    /// <param name="line">The string to search for a tag.</param>
    /// <returns>true if the specified text contains a tag; otherwise, false.</returns>
    /// <remarks>This method returns true if the specified location contains text in the format [tag=value],
    /// Otherwise false</remarks>
    public static bool ContainsTag(string line, int startIndex = 0)
    {
        if (string.IsNullOrEmpty(line) || startIndex >= line.Length) { return false; }

        // Each '[' is paired with the next '=' after it, and the trimmed text between them is
        // compared with the known tag names. "[x] [id=5]" first yields "x] [id", which fails, then
        // "id", which matches. A closing ']' is not required.
        var i = line.IndexOf('[', startIndex);
        while (i >= 0)
        {
            var j = line.IndexOf('=', i);
            // With no '=' after this '[', no later bracket can form a tag either.
            if (j < 0) { return false; }

            var tag = line.AsSpan(i + 1, j - i - 1).Trim();
            foreach (var tagName in _tagNames)
            {
                if (tag.Equals(tagName.AsSpan(), StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            i = line.IndexOf('[', i + 1);
        }

        return false;
    }

    // === Implementation

    static bool TryParseTag(string line, string tagName, out string tagValue)
    {
        tagValue = string.Empty;

        if (string.IsNullOrWhiteSpace(line)) { return false; }
        // Trimming first lets indented lines parse, as in "  [ hl = 3 ]".
        line = line.Trim();

        // Only the first '=' splits name from value, so the value may itself contain '='.
        var i = line.IndexOf('=');
        if (i < 0) { return false; }

        // The whole line must be one bracketed tag, so text before or after it makes the parse
        // fail.
        if (line.First() != '[' || line.Last() != ']') { return false; }
        if (!line.Substring(1, i - 1).Trim().Equals(tagName, StringComparison.OrdinalIgnoreCase)) { return false; }

        i++;
        // The value runs from just after '=' up to, but not including, the final ']' and is
        // trimmed. "[ hl = 3 ]" gives "3".
        tagValue = line.Substring(i, line.Length - i - 1).Trim();
        return true;
    }
}
