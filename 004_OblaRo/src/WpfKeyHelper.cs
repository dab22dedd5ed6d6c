/*
 * Holds static keyboard helpers. These include range and set tests for keys, KeyEventArgs
 * unwrapping, a lazily built table of keys usable as hotkeys with their display symbols, and
 * groups of keys treated as equivalent. Text conversion, parsing and the modifier check are
 * forwarded to the settable Platform object, so it must be assigned before those calls; otherwise
 * they throw NullReferenceException. Key validity is checked against the Symbols table, while
 * modifier validity is left to Platform.
 */
using OblaRo.Extensions;
using System.Collections.Generic;
using System.Windows.Input;

namespace OblaRo;

public static class WpfKeyHelper
{

    #region Platform

    public static PlatformKeyHelper Platform { get; set; }

    #endregion

    #region Key Extension Methods

    /// <summary>
    /// These range checks rely on the declared order of the Key enum values.
    /// </summary>
    public static bool IsFunctionKey(this Key k) => (k >= Key.F1 && k <= Key.F24);

    public static bool IsLetterKey(this Key k) => (k >= Key.A && k <= Key.Z);

    /// <summary>
    /// Both top-row digits and numpad digits count.
    /// </summary>
    public static bool IsDigitKey(this Key k) => (k >= Key.D0 && k <= Key.D9) || (k >= Key.NumPad0 && k <= Key.NumPad9);

    public static bool IsSlashKey(this Key k) => k.EqualsAny(Key.Divide, Key.OemBackslash, Key.OemPipe, Key.OemQuestion);

    public static bool IsArrowKey(this Key k) => k.EqualsAny(Key.Up, Key.Down, Key.Left, Key.Right);

    public static bool IsHyphenKey(this Key k) => k.EqualsAny(Key.Subtract, Key.OemMinus);

    #endregion

    #region Key Conversion

    /// <summary>
    /// Unified Key to string conversion.
    /// </summary>
    public static string KeyToString(Key key, ModifierKeys modifierKeys) => Platform.KeyToString(key, modifierKeys);

    /// <summary>
    /// Unified Key to string conversion.
    /// </summary>
    public static string KeyToString(Key key) => Platform.GetKeyText(key);

    #endregion

    #region String Conversion

    public static bool TryParse(string value, out Key key, out ModifierKeys modifierKeys) => Platform.TryParse(value, out key, out modifierKeys);

    #endregion

    #region EventArgs Extension Methods

    /// <summary>
    /// When Alt is held, WPF reports Key.System and places the real key in SystemKey.
    /// </summary>
    public static Key GetKey(this KeyEventArgs eventArgs) => eventArgs.Key == Key.System ? eventArgs.SystemKey : eventArgs.Key;

    public static ModifierKeys GetModifierKeys(this KeyEventArgs eventArgs) => eventArgs.KeyboardDevice.Modifiers;

    public static bool HasModifierKeys(this KeyEventArgs eventArgs) => eventArgs.KeyboardDevice.Modifiers != ModifierKeys.None;

    /// <summary>
    /// A hotkey is valid only if the key appears in Symbols and Platform accepts the modifiers.
    /// </summary>
    public static bool IsValidHotkey(this KeyEventArgs eventArgs)
    {
        var key = eventArgs.GetKey();
        var modKeys = eventArgs.GetModifierKeys();
        return key.IsValidHotKey() && modKeys.IsValidHotkeyModifier();
    }

    public static bool IsValidHotKey(this Key key)
    {
        // Reading Symbols builds the table on its first use.
        return WpfKeyHelper.Symbols.ContainsKey(key);
    }

    public static bool IsValidHotkeyModifier(this ModifierKeys modifierKeys) => Platform.IsValidHotkeyModifier(modifierKeys);

    #endregion

    #region Properties

    /// <summary>
    /// This stays null until Symbols is first read, then holds the shared table.
    /// </summary>
    private static Dictionary<Key, string> _symbols;

    public static IReadOnlyDictionary<Key, string> Symbols
    {
        get
        {
            if (_symbols is not null)
            {
                return _symbols;
            }

            // These hand-written names win, because the loop below skips any key that is already
            // present.
            var output = new Dictionary<Key, string>
            {
                { Key.Add, "Keypad +" },
                { Key.Multiply, "Keypad *" },

                { Key.Back, "Backspace" },
                { Key.Clear, "Clear" },
                { Key.Delete, "Del" },
                { Key.Down, "↓" },
                { Key.End, "End" },
                { Key.Enter, "Enter" },
                { Key.Escape, "Esc" },
                { Key.Home, "Home" },
                { Key.Insert, "Ins" },
                { Key.Left, "←" },
                { Key.Next, "PgDn" },
                { Key.Prior, "PgUp" },
                { Key.Right, "→" },
                { Key.Space, "Space" },
                { Key.Tab, "Tab" },
                { Key.Up, "↑" },

                { Key.F1, "F1" },
                { Key.F2, "F2" },
                { Key.F3, "F3" },
                { Key.F4, "F4" },
                { Key.F5, "F5" },
                { Key.F6, "F6" },
                { Key.F7, "F7" },
                { Key.F8, "F8" },
                { Key.F9, "F9" },
                { Key.F10, "F10" },
                { Key.F11, "F11" },
                { Key.F12, "F12" },

                { Key.OemQuestion, "/" },
                { Key.Oem3, "`" },
                { Key.OemOpenBrackets, "[" },
                { Key.Oem5, @"\" },
                { Key.Oem6, "]" },
                { Key.OemComma, "," },
                { Key.OemMinus, "-" },
                { Key.OemPeriod, "." },
            };
            // The loop runs over the name count and reads the value at the same index. Aliased
            // enum names share a value, so a value can repeat.
            var keys = System.Enum.GetNames(typeof(Key));
            var keyValues = (Key[])System.Enum.GetValues(typeof(Key));
            var state = new byte[265];
            for (int i = 0; i < keys.Length; ++i)
            {
                var key = keyValues[i];
                // A key that yields a character and is not yet present is added in upper case; a
                // key producing 'q', for example, maps to "Q". The ContainsKey check also keeps
                // repeated alias values from making Add throw.
                if (key.TryGetChar(state, out var value) &&
                    !output.ContainsKey(key))
                {
                    output.Add(key, new string(value, 1).ToUpperInvariant());
                }
            }

            // Later reads return this same dictionary without rebuilding it.
            _symbols = output;

            return output;
        }
    }

    /// <summary>
    /// Within one group, any two keys count as the same key in IsEquivalent when the modifiers
    /// match.
    /// </summary>
    public static readonly Key[][] EquivalentKeys = [[Key.OemQuestion, Key.Divide, Key.Oem2, Key.Multiply],          // Num * or /
                                                    [Key.OemMinus, Key.Subtract]];                                  // Num - or -

    #endregion
}
