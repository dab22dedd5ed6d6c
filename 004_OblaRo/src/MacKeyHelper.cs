using System.Linq;
using System.Text;
using System.Windows.Input;

namespace OblaRo;

/// <summary>
/// Provides macOS-specific key glyph display + parsing. Translates between Windows <see cref="Key"/>
/// enum values and macOS ⌃⌥⇧⌘ glyph strings. Parsing is symmetric: "⌃A" → Ctrl+A.
/// </summary>
public class MacKeyHelper : PlatformKeyHelper
{
    /// <summary>Singleton instance.</summary>
    public static MacKeyHelper Instance { get; } = new();

    /// <summary>Glyph used to indicate the Control modifier (U+2303).</summary>
    public const char ControlGlyph = '⌃'; // U+2303

    /// <summary>Glyph used to indicate the Option (Alt) modifier (U+2325).</summary>
    public const char OptionGlyph = '⌥';  // U+2325

    /// <summary>Glyph used to indicate the Shift modifier (U+21E7).</summary>
    public const char ShiftGlyph = '⇧';

    /// <summary>Glyph used to indicate the Command (Cmd) modifier (U+2318).</summary>
    public const char CommandGlyph = '⌘';

    // Two keys on the macOS keyboard have multiple Windows Key representations.
    // Show the primary representation for each one.
    private static readonly Dictionary<Key, string> KeyTextOverrides = new()
    {
        { Key.Back, "⌫" },
        { Key.Delete, "⌫" },  // On Mac keys official glyph is "⌦", but standard keyboard is "⌫".
        { Key.Enter, "Return" },
    };

    /// <inheritdoc/>
    public override string KeyToString(Key key, ModifierKeys modifierKeys)
    {
        // A key with no modifiers, or modifiers with no key, still renders. Only the fully empty
        // pair collapses to an empty string.
        if (key == Key.None && modifierKeys == ModifierKeys.None)
        {
            return string.Empty;
        }
        // Glyphs come straight before the key text with no '+'. For example, Control|Shift with
        // "A" renders as "⌃⇧A".
        return $"{GetModifierGlyphs(modifierKeys)}{GetKeyText(key)}";
    }

    /// <inheritdoc/>
    public override string GetKeyText(Key key) =>
        KeyTextOverrides.TryGetValue(key, out var glyph) ? glyph : base.GetKeyText(key);

    /// <inheritdoc/>
    protected override bool TryParseKeyText(string keyText, out Key key)
    {
        // Overrides are checked before the base lookup so "Return" and "⌫" resolve here. Back and
        // Delete share "⌫", so parsing it returns whichever pair this loop reaches first.
        foreach (var pair in KeyTextOverrides)
        {
            // Case-insensitive, so "return" and "RETURN" both match.
            if (string.Equals(pair.Value, keyText, StringComparison.OrdinalIgnoreCase))
            {
                key = pair.Key;
                return true;
            }
        }
        return base.TryParseKeyText(keyText, out key);
    }

    /// <inheritdoc/>
    /// <summary>
    /// Parses a macOS key string of the form "[glyphs][text]" (e.g. "⌘A" → Command+A).
    /// Also accepts the text-form modifiers ("Ctrl+Shift+A"). The text form is matched by
    /// <i>presence</i> of a modifier token, so unknown glyphs (e.g. ⏎, ⏏) correctly fall
    /// through to the text content rather than being treated as modifiers.
    /// </summary>
    public override bool TryParse(string value, out Key key, out ModifierKeys modifierKeys)
    {
        key = Key.None;
        modifierKeys = ModifierKeys.None;

        if (string.IsNullOrEmpty(value))
        {
            return false;
        }

        // A plain " " (space) stands for the spacebar.
        if (value == " ")
        {
            key = Key.Space;
            return true;
        }

        // Leading-glyph form: walk the prefix, accumulating modifiers until a non-modifier
        // character is encountered. If ANY glyph was a recognised modifier, parse the
        // remainder as the key text and stop — the text-form path below stays unaffected.
        int glyphCount = 0;
        // Only the leading run of glyphs is consumed. A glyph after the first other character
        // stays in the key text.
        while (glyphCount < value.Length)
        {
            // The Command glyph maps to ModifierKeys.Windows, matching GetModifierGlyphs.
            var modifier = value[glyphCount] switch
            {
                ControlGlyph => ModifierKeys.Control,
                OptionGlyph => ModifierKeys.Alt,
                ShiftGlyph => ModifierKeys.Shift,
                CommandGlyph => ModifierKeys.Windows,
                _ => ModifierKeys.None,
            };
            if (modifier == ModifierKeys.None)
                break;
            // OR-ing makes a repeated glyph harmless ("⌘⌘A" equals "⌘A"). Glyph order is not
            // enforced on parse.
            modifierKeys |= modifier;
            glyphCount++;
        }
        if (glyphCount > 0)
        {
            // Glyphs were found. Parse the remaining text as the key.
            var keyText = value.Substring(glyphCount);
            // For example, "⌘" yields Windows with Key.None and returns true.
            if (keyText.Length == 0)
            {
                // Modifier-only string ("⌘") — accepted so the parser doesn't hard-fail.
                return true;
            }
            if (TryParseKeyText(keyText, out key))
            {
                return true;
            }
            // Unknown key text after glyphs — hard fail rather than falling through.
            key = Key.None;
            // Both outputs are reset, so a failed parse never leaves partial modifiers behind.
            modifierKeys = ModifierKeys.None;
            return false;
        }

        // No glyphs — text-form path. Tokenize on '+'. We match modifiers by token presence
        // and look up the remaining tokens as a key via TryParseKeyText.
        var tokens = value.Split('+').ToList();

        // Token matching is exact and case-sensitive, so "ctrl" is not a modifier. It stays behind
        // as key text.
        if (tokens.Contains("Alt") || tokens.Contains("Option"))
        {
            modifierKeys |= ModifierKeys.Alt;
            // Remove drops only the first occurrence. In "Shift+Shift+A" one "Shift" survives, and
            // "Shift+A" is then looked up as key text.
            tokens.Remove("Alt");
            tokens.Remove("Option");
        }
        if (tokens.Contains("Shift"))
        {
            modifierKeys |= ModifierKeys.Shift;
            tokens.Remove("Shift");
        }
        // "Cmd", "Command" and "Win" all set the same Windows flag.
        if (tokens.Contains("Cmd") || tokens.Contains("Command") || tokens.Contains("Win"))
        {
            modifierKeys |= ModifierKeys.Windows;
            tokens.Remove("Cmd");
            tokens.Remove("Command");
            tokens.Remove("Win");
        }
        if (tokens.Contains("Ctrl") || tokens.Contains("Control"))
        {
            modifierKeys |= ModifierKeys.Control;
            tokens.Remove("Ctrl");
            tokens.Remove("Control");
        }

        // Modifier-only text such as "Ctrl+Shift" leaves no tokens and succeeds with Key.None.
        if (tokens.Count > 0)
        {
            // Leftovers are rejoined with '+'. For example, "Ctrl++" splits to ["Ctrl","",""], and
            // the remaining ["",""] joins back to "+" for the key lookup.
            var keyText = string.Join('+', tokens);
            if (!TryParseKeyText(keyText, out key))
            {
                return false;
            }
        }

        return true;
    }

    /// <inheritdoc/>
    public override bool IsValidHotkeyModifier(ModifierKeys modifierKeys) => true; // macOS doesn't have concept of global hotkeys.

    /// <summary>
    /// Converts a <see cref="ModifierKeys"/> value to an HI-style glyph string (macOS human
    /// interface convention: ⌃ then ⌥ then ⇧ then ⌘, with no separator). Examples:
    /// <list type="bullet">
    ///   <item><c>Control + Shift + A</c> → "⌃⇧A"</item>
    ///   <item><c>Windows + Option</c> → "⌥⌘"</item>
    /// </list>
    /// </summary>
    public static string GetModifierGlyphs(ModifierKeys modifierKeys)
    {
        // No modifiers produce an empty prefix, so KeyToString shows only the key text.
        if (modifierKeys == ModifierKeys.None)
            return string.Empty;

        // HI ordering: Control, Option (Alt), Shift, Command (Windows). The framework's
        // ModifierKeys enum doesn't enforce ordering, but the platform convention does —
        // and the stored hotkey strings round-trip through the parser, so canonical order
        // here keeps "⌃⇧A" parseable in both directions.
        var sb = new StringBuilder(4);
        // The append order is fixed regardless of flag values. Windows|Alt therefore gives "⌥⌘",
        // never "⌘⌥".
        if (modifierKeys.HasFlag(ModifierKeys.Control)) sb.Append(ControlGlyph);
        if (modifierKeys.HasFlag(ModifierKeys.Alt))     sb.Append(OptionGlyph);
        if (modifierKeys.HasFlag(ModifierKeys.Shift))   sb.Append(ShiftGlyph);
        if (modifierKeys.HasFlag(ModifierKeys.Windows)) sb.Append(CommandGlyph);
        return sb.ToString();
    }
}
