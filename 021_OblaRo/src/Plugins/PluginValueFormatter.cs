using System.Collections;
using System.Globalization;
using System.Text;

namespace OblaRo.Plugins;

/// <summary>
/// Turns a script log argument into text for the console. Deliberately not
/// <c>ToString()</c>: for a dictionary or an enumerable that prints its type name.
///
/// <para>Cyclic references are kept safe by a depth limit rather than reference tracking.</para>
/// </summary>
public static class PluginValueFormatter
{
    /// <summary>
    /// Structures deeper than this collapse to "{…}" or "[…]". This depth limit is also what ends
    /// cyclic references.
    /// </summary>
    private const int MaxDepth = 4;
    private const int MaxItems = 100;
    private const int MaxTotalLength = 16 * 1024;

    /// <summary>Formats a log call's arguments, joined the way <c>console.log</c> joins them.</summary>
    public static string FormatArgs(object?[] args) => string.Join(" ", args.Select(Format));

    /// <summary>Formats one value.</summary>
    public static string Format(object? value)
    {
        var sb = new StringBuilder();
        Append(sb, value, 0);
        // Append stops adding once past the limit, so only a final item can overshoot. That
        // overshoot is trimmed here and marked with "…".
        if (sb.Length > MaxTotalLength)
        {
            sb.Length = MaxTotalLength;
            sb.Append('…');
        }
        return sb.ToString();
    }

    private static void Append(StringBuilder sb, object? value, int depth)
    {
        if (sb.Length > MaxTotalLength)
            return;

        switch (value)
        {
            case null:
                sb.Append("null");
                break;
            // A string nested inside a collection is quoted, so ["a", 1] and [a, 1] read differently.
            case string s:
                // Only a top-level string is unquoted, as console.log("a") prints a.
                sb.Append(depth == 0 ? s : "\"" + s + "\"");
                break;
            case bool b:
                sb.Append(b ? "true" : "false");
                break;
            case double d:
                // Invariant, and shortest round-trip — 0.1 + 0.2 stays 0.30000000000000004.
                sb.Append(d.ToString("R", CultureInfo.InvariantCulture));
                break;
            // This case must stay ahead of IEnumerable, because every IDictionary is also
            // enumerable.
            case IDictionary dictionary:
                AppendDictionary(sb, dictionary, depth);
                break;
            case IEnumerable enumerable when value is not string:
                AppendEnumerable(sb, enumerable, depth);
                break;
            default:
                sb.Append(Convert.ToString(value, CultureInfo.InvariantCulture));
                break;
        }
    }

    private static void AppendDictionary(StringBuilder sb, IDictionary dictionary, int depth)
    {
        // For example, [[[[[1]]]]] formats as [[[[[…]]]]]: the list at depth 4 is collapsed.
        if (depth >= MaxDepth)
        {
            sb.Append("{…}");
            return;
        }

        sb.Append("{ ");
        bool first = true;
        int count = 0;
        foreach (DictionaryEntry entry in dictionary)
        {
            if (!first) sb.Append(", ");
            // The 101st item writes ", …" and stops, so 150 items show the first 100.
            if (++count > MaxItems) { sb.Append('…'); break; }
            // Keys are written with their plain text, unquoted.
            sb.Append(entry.Key).Append(": ");
            Append(sb, entry.Value, depth + 1);
            first = false;
        }
        sb.Append(" }");
    }

    private static void AppendEnumerable(StringBuilder sb, IEnumerable enumerable, int depth)
    {
        if (depth >= MaxDepth)
        {
            sb.Append("[…]");
            return;
        }

        sb.Append('[');
        bool first = true;
        int count = 0;
        foreach (var item in enumerable)
        {
            if (!first) sb.Append(", ");
            if (++count > MaxItems) { sb.Append('…'); break; }
            Append(sb, item, depth + 1);
            first = false;
        }
        sb.Append(']');
    }
}
