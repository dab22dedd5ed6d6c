/*
 * Classifies WPF Key values and turns a key into the character it would type. The range checks
 * rely on the enum order of letters, digits, number-pad digits and F1 to F24. The character lookup
 * maps the key to virtual-key and scan codes, then has Win32 ToUnicode translate them against a
 * keyboard state.
 */
using OblaRo.Extensions;
using OblaRo.Win32;
using System.Text;
using System.Windows.Input;

namespace OblaRo.Windows.Extensions
{
    public static class KeyExtensions
    {
        public static bool IsFunctionKey(this Key k) => (k >= Key.F1 && k <= Key.F24);
        public static bool IsLetterKey(this Key k) => (k >= Key.A && k <= Key.Z);

        public static bool IsDigitKey(this Key k) => (k >= Key.D0 && k <= Key.D9) || (k >= Key.NumPad0 && k <= Key.NumPad9);
        public static bool IsSlashKey(this Key k) => k.EqualsAny(Key.Divide, Key.Oem102, Key.Oem5, Key.Oem2);

        public static bool IsArrowKey(this Key k) => k.EqualsAny(Key.Left, Key.Up, Key.Right, Key.Down);
        public static bool IsHyphenKey(this Key k) => k.EqualsAny(Key.Subtract, Key.OemMinus);

        #region Helper methods

        public static bool TryGetChar(this Key key, out char ch)
        {
            // The array holds one byte per virtual key. Reading the live state lets Shift, Caps
            // Lock and similar keys change the result.
            var keyboardState = new byte[256];
            User32.GetKeyboardState(keyboardState);
            return key.TryGetChar(keyboardState, out ch);
        }
        public static bool TryGetChar(this Key key, byte[] keyboardState, out char ch)
        {
            int virtualKey = KeyInterop.VirtualKeyFromKey(key);
            uint scanCode = User32.MapVirtualKey((uint)virtualKey, User32.MapType.MAPVK_VK_TO_VSC);

            var sb = new StringBuilder(2);
            int result = User32.ToUnicode((uint)virtualKey, scanCode, keyboardState, sb, sb.Capacity, 0);

            // ToUnicode returns -1 for a dead key and 0 when the key gives no character. Any
            // positive count counts as success, but only the first UTF-16 unit is returned.
            switch (result)
            {
                case -1:
                case 0:
                    ch = default;
                    return false;

                default:
                    ch = sb[0];
                    return true;
            }
        }

        #endregion
    }
}
