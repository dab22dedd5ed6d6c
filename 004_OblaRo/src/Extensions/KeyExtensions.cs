/*
 * Classifies WPF Key values and turns a key into the character it types. On Windows the conversion
 * uses a keyboard state and the Win32 ToUnicode call, so the layout, Shift and dead keys all
 * affect the result. Elsewhere it falls back to the KeyConverter name, accepted only for keys from
 * D0 through Z whose name is a single character.
 */
using System;
using System.Text;
using System.Windows.Input;
using static OblaRo.Globals;
using OblaRo.Win32;

namespace OblaRo.Extensions;

public static class KeyExtensions
{
    public static bool IsFunctionKey(this Key k) => k is >= Key.F1 and <= Key.F24;

    public static bool IsLetterKey(this Key k) => k is >= Key.A and <= Key.Z;

    /// <summary>
    /// Top-row and numeric-keypad digits both count.
    /// </summary>
    public static bool IsDigitKey(this Key k) => k is >= Key.D0 and <= Key.D9 or >= Key.NumPad0 and <= Key.NumPad9;

    public static bool IsSlashKey(this Key k) => k.EqualsAny(Key.OemPipe, Key.OemQuestion, Key.OemBackslash, Key.Divide);

    public static bool IsArrowKey(this Key k) => k.EqualsAny(Key.Left, Key.Right, Key.Up, Key.Down);

    public static bool IsHyphenKey(this Key k) => k.EqualsAny(Key.OemMinus, Key.Subtract);

    public static bool TryGetChar(this Key key, out char ch)
    {
        if (!Platform.Runtime.IsWindows)
        {
            // D0 through Z covers the contiguous digit and letter keys of the enum; every other
            // key is rejected.
            if (key is < Key.D0 or > Key.Z)
            {
                ch = '\0';
                return false;
            }
            var converter = new KeyConverter();
            string s = converter.ConvertToString(key)!;
            if (s.Length != 1)
            {
                ch = '\0';
                return false;
            }

            ch = s[0];
            return true;
        }

        // This is a 256-byte buffer with one entry per virtual key, filled from the current
        // thread's keyboard state.
        var bytes = new byte[256];
        User32.GetKeyboardState(bytes);
        return TryGetChar(key, bytes, out ch);
    }

    public static bool TryGetChar(this Key key, byte[] keyboardState, out char ch)
    {
        // Off Windows, keyboardState is ignored and the name fallback is used; that overload does
        // not call back here, so there is no recursion.
        if (!Platform.Runtime.IsWindows)
        {
            if (key.TryGetChar(out ch))
                return true;
            ch = '\0';
            return false;
        }

        // Get the virtual code
        int virtualKeyCode = KeyInterop.VirtualKeyFromKey(key);

        // Convert the key into its corresponding Unicode value in the
        // context of the current thread and window focus (ie, if a dead key)
        const uint flags = 0;
        uint scanCode = User32.MapVirtualKey((uint)virtualKeyCode, User32.MapType.MAPVK_VK_TO_VSC);
        var characters = new StringBuilder(2);
        int length = User32.ToUnicode(
            (uint)virtualKeyCode,
            scanCode,
            keyboardState,
            characters,
            characters.Capacity,
            flags);

        // ToUnicode returns -1 for a dead key and 0 when the key has no translation. When it
        // writes two characters, only the first is returned.
        switch (length)
        {
            case -1:
            case 0:
                ch = '\0';
                return false;
        }

        ch = characters[0];
        return true;
    }
}
