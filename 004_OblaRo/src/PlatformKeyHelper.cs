using System.Windows.Input;

namespace OblaRo;

/// <summary>
/// Abstracts key-glyph formatting and parsing across platforms. Windows uses "Ctrl+Shift+A"
/// style text modifiers; macOS uses "⌃⌥⇧⌘A" Unicode glyphs where one character replaces a
/// 4–8-character text string. The parser/printer must be symmetric: every legal output of
/// <see cref="KeyToString"/> must round-trip through <see cref="TryParse"/>.
/// </summary>
public abstract class PlatformKeyHelper
{
    /// <summary>
    /// Converts a <see cref="Key"/> and a set of <see cref="ModifierKeys"/> into a
    /// platform-display string suitable for rendering in the UI.
    /// </summary>
    public abstract string KeyToString(Key key, ModifierKeys modifierKeys);

    /// <summary>
    /// Attempts to parse a platform-display string (e.g. "Ctrl+A" or "⌃A") back into a
    /// <see cref="Key"/> and <see cref="ModifierKeys"/> pair. Returns false if the string
    /// is not a syntactically valid hotkey representation on this platform.
    /// </summary>
    public abstract bool TryParse(string value, out Key key, out ModifierKeys modifierKeys);

    /// <summary>
    /// Returns true if the supplied combination of modifier keys is permitted as a
    /// registered hotkey on the current platform.
    /// </summary>
    public abstract bool IsValidHotkeyModifier(ModifierKeys modifierKeys);

    /// <summary>
    /// Gets the platform-locale display name for a single <see cref="Key"/>. Returns an empty
    /// string if the key has no canonical text in <see cref="WpfKeyHelper.Symbols"/>.
    /// </summary>
    public virtual string GetKeyText(Key key) =>
        WpfKeyHelper.Symbols.TryGetValue(key, out var glyph) ? glyph : string.Empty;

    /// <summary>
    /// Reverse-lookup of <see cref="GetKeyText"/>: tries <see cref="WpfKeyHelper.Symbols"/>
    /// first, then the legacy key names, then falls back to the <see cref="Key"/> enum names.
    /// </summary>
    protected virtual bool TryParseKeyText(string keyText, out Key key)
    {
        // Starts at Key.None so every failing path below reports Key.None.
        key = Key.None;
        // Symbols is searched by value, case-insensitively. If two keys share a text, the first
        // one enumerated wins.
        var match = WpfKeyHelper.Symbols.FirstOrDefault(pair =>
            string.Equals(pair.Value, keyText, StringComparison.OrdinalIgnoreCase));
        // With no match, FirstOrDefault returns a default pair whose Value is null, so a null
        // Value signals "not found".
        if (match.Value != null)
        {
            key = match.Key;
            return true;
        }
        // Legacy names for OEM keys that don't match the canonical text.
        if (LegacyKeyNames.TryGetValue(keyText, out key)) return true;
        // This is the last resort after Symbols and the legacy names. Enum.TryParse also accepts
        // numeric text such as "44" and comma-separated names.
        return Enum.TryParse(keyText, ignoreCase: true, out key);
    }

    // Names used historically that don't match WpfKeyHelper.Symbols' canonical text;
    // kept as read-time fallbacks.
    private static readonly Dictionary<string, Key> LegacyKeyNames = new(StringComparer.OrdinalIgnoreCase)
    {
        { "Comma",  Key.OemComma  },
        { "Period", Key.OemPeriod },
    };
}
