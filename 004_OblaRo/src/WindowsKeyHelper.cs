/*
 * Formats keys as Windows-style text such as "Ctrl+Shift+A" and parses that text back into a key
 * and modifier pair. KeyToString builds a modifier prefix from ModifierText and adds the key text
 * from GetKeyText. TryParse splits the text on '+', removes the modifier tokens it knows, and
 * passes the rest to TryParseKeyText. Both directions check KeyTextOverrides before the base
 * Symbols lookup, so "Comma" and "Period" map the same way when shown and when parsed.
 */
using System.Windows.Input;

namespace OblaRo;

/// <summary>
/// Provides Windows-specific key glyph display + parsing. Modifier text uses "Ctrl+" /
/// "Alt+" / "Shift+" / "Win+" prefixes. Shifted digits are shown as their shifted symbol
/// (e.g. "Shift+!" instead of "Shift+1").
/// </summary>
public class WindowsKeyHelper : PlatformKeyHelper
{
    /// <summary>Singleton instance.</summary>
    public static WindowsKeyHelper Instance { get; } = new();

    /// <summary>
    /// Display names for two OEM keys; TryParseKeyText searches these same values first, so each
    /// name parses back to its key.
    /// </summary>
    private static readonly Dictionary<Key, string> KeyTextOverrides = new()
    {
        { Key.OemComma, "Comma" },
        { Key.OemPeriod, "Period" },
    };

    /// <summary>Maps a modifier-key set to its user-visible glyph prefix string (e.g. Ctrl+Shift → "Ctrl+Shift+").</summary>
    public static readonly Dictionary<ModifierKeys, string> ModifierText = new()
    {
        { ModifierKeys.None, "" },
        { ModifierKeys.Control, "Ctrl+" },
        { ModifierKeys.Control | ModifierKeys.Shift, "Ctrl+Shift+" },
        { ModifierKeys.Control | ModifierKeys.Alt, "Ctrl+Alt+" },
        { ModifierKeys.Control | ModifierKeys.Shift | ModifierKeys.Alt, "Ctrl+Shift+Alt+" },
        { ModifierKeys.Shift, "Shift+" },
        { ModifierKeys.Shift | ModifierKeys.Alt, "Shift+Alt+" },
        { ModifierKeys.Alt, "Alt+" },
        { ModifierKeys.Windows, "Win+" },
    };

    /// <inheritdoc/>
    public override string KeyToString(Key key, ModifierKeys modifierKeys)
    {
        if (key == Key.None && modifierKeys == ModifierKeys.None)
        {
            return string.Empty;
        }

        // D0 through D9 form a contiguous range in the Key enum, so this comparison matches
        // exactly the ten digit keys, and only when Shift is the sole modifier.
        if (modifierKeys == ModifierKeys.Shift && key >= Key.D0 && key <= Key.D9)
        {
            // Show the Shift+DIGIT character as its punctuation glyph so the hotkey
            // reads "Shift+!" rather than "Shift+1". Hardcoded per-key because
            // the shifted glyph isn't derivable from the key alone.
            switch (key)
            {
                case Key.D0: return ModifierText[modifierKeys] + ")";
                case Key.D1: return ModifierText[modifierKeys] + "!";
                case Key.D2: return ModifierText[modifierKeys] + "@";
                case Key.D3: return ModifierText[modifierKeys] + "#";
                case Key.D4: return ModifierText[modifierKeys] + "$";
                case Key.D5: return ModifierText[modifierKeys] + "%";
                case Key.D6: return ModifierText[modifierKeys] + "^";
                case Key.D7: return ModifierText[modifierKeys] + "&";
                case Key.D8: return ModifierText[modifierKeys] + "*";
                case Key.D9: return ModifierText[modifierKeys] + "(";
            }
        }

        // The ModifierText indexer throws KeyNotFoundException for any combination it does not
        // list, such as Control with Windows, so callers must pass one of the listed sets.
        return $"{ModifierText[modifierKeys]}{GetKeyText(key)}";
    }

    /// <inheritdoc/>
    public override string GetKeyText(Key key) =>
        KeyTextOverrides.TryGetValue(key, out var text) ? text : base.GetKeyText(key);

    /// <inheritdoc/>
    protected override bool TryParseKeyText(string keyText, out Key key)
    {
        // Checking overrides first means "period" (case-insensitive) becomes OemPeriod before the
        // Symbols or enum-name fallbacks are tried.
        foreach (var pair in KeyTextOverrides)
        {
            if (string.Equals(pair.Value, keyText, StringComparison.OrdinalIgnoreCase))
            {
                key = pair.Key;
                return true;
            }
        }
        return base.TryParseKeyText(keyText, out key);
    }

    /// <inheritdoc/>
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

        // Splitting "Ctrl++" gives "Ctrl", "", ""; once "Ctrl" is removed, the two empty tokens
        // join back into "+", which becomes the key text.
        var tokens = value.Split('+').ToList();

        // Modifier tokens match case-sensitively, but the key text does not. List.Remove drops
        // only the first match, so in "Ctrl+Ctrl+A" the second "Ctrl" stays in the key text.
        if (tokens.Contains("Alt") || tokens.Contains("Option"))
        {
            modifierKeys |= ModifierKeys.Alt;
            tokens.Remove("Alt");
            tokens.Remove("Option");
        }
        if (tokens.Contains("Shift"))
        {
            modifierKeys |= ModifierKeys.Shift;
            tokens.Remove("Shift");
        }
        if (tokens.Contains("Win"))
        {
            modifierKeys |= ModifierKeys.Windows;
            tokens.Remove("Win");
        }
        if (tokens.Contains("Ctrl"))
        {
            modifierKeys |= ModifierKeys.Control;
            tokens.Remove("Ctrl");
        }

        // With no tokens left, such as "Ctrl+Shift", parsing succeeds with Key.None and modifiers
        // only.
        if (tokens.Count > 0)
        {
            var keyText = string.Join('+', tokens);
            // On failure, key holds whatever TryParseKeyText set, but modifierKeys keeps the
            // modifiers already collected.
            if (!TryParseKeyText(keyText, out key))
            {
                return false;
            }
        }

        return true;
    }

    /// <inheritdoc/>
    public override bool IsValidHotkeyModifier(ModifierKeys modifierKeys) =>
        modifierKeys <= ModifierKeys.Windows;
}
