namespace OblaRo.Plugins;

/// <summary>
/// The completion candidates offered by a run's script editor, together with
/// the identifier typed so far that they complete.
/// </summary>
public sealed record PluginCompletions(IReadOnlyList<PluginCompletionItem> Items, string Partial)
{
    public static readonly PluginCompletions Empty =
        new([], "");
}

/// <summary>
/// Reads the text before the caret to find what a completion request is about.
/// </summary>
public static class PluginCompletionQuery
{
    /// <summary>
    /// Splits the text ending at the caret into the dotted expression being
    /// completed and the identifier typed so far: "oblaro.case.de" → ("oblaro.case",
    /// "de"); "oblaro.pdf.normal" → ("oblaro.pdf", "normal"); "oblaro" → (null, "oblaro").
    /// False when the text before the caret isn't shaped like that.
    /// </summary>
    public static bool TryParse(string textBeforeCaret, out string? baseExpression, out string partial)
    {
        // Both outs are set before any return, so a false result still leaves baseExpression null
        // and partial empty.
        baseExpression = null;
        partial = "";

        // Walk back from the caret over identifier characters; typedStart stays at the length when
        // the caret follows a non-identifier, giving an empty partial.
        var end = textBeforeCaret.Length - 1;
        var typedStart = textBeforeCaret.Length;
        while (end >= 0 && IsIdentifierChar(textBeforeCaret[end]))
        {
            typedStart = end;
            end--;
        }
        partial = textBeforeCaret[typedStart..];

        // No dot before the typed word means a bare identifier or nothing at all; both complete
        // against the top level with a null base.
        if (end < 0 || textBeforeCaret[end] != '.')
        {
            // A digit typed with no dot is a number literal, not an
            // identifier to complete.
            if (partial.Length > 0 && char.IsDigit(partial[0]))
            {
                partial = "";
                return false;
            }
            return true;
        }

        // Remember the last dot: the base expression runs up to it, so "a.b.c" gives base "a.b"
        // and partial "c".
        var chainEnd = end;
        int identifierStart;
        do
        {
            // `end` is the dot; step past it, then take the identifier before.
            var dot = end;
            end--;
            identifierStart = dot;
            while (end >= 0 && IsIdentifierChar(textBeforeCaret[end]))
            {
                identifierStart = end;
                end--;
            }
            // An empty segment ("a..b", ".b") or one starting with a digit ("1.5") can't be a
            // member chain, so the request is refused.
            if (identifierStart == dot || char.IsDigit(textBeforeCaret[identifierStart]))
                return false; // `.` with no identifier before it, or after digits
        } while (end >= 0 && textBeforeCaret[end] == '.');

        // identifierStart is the first segment of the chain; the slice excludes the final dot at
        // chainEnd.
        baseExpression = textBeforeCaret[identifierStart..chainEnd];
        return true;
    }

    /// <summary>
    /// Matches JavaScript identifier characters closely enough for completion, including '$' and
    /// '_'; letters and digits here are Unicode, not only ASCII.
    /// </summary>
    private static bool IsIdentifierChar(char c) =>
        char.IsLetterOrDigit(c) || c == '$' || c == '_';
}
