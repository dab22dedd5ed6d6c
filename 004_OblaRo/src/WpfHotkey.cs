/*
 * Represents a hotkey as one WPF Key plus a set of ModifierKeys, built from a key event, a parsed
 * string, modifier flags or explicit values. Its text, parsing and validity checks go through
 * WpfKeyHelper, so WpfKeyHelper.Platform must be set before DisplayName, ToString or the string
 * constructor are used. Each change to Key or ModifierKeys also raises a change notice for
 * DisplayName. Two hotkeys compare as equivalent by exact modifiers and then by the same key, an
 * equivalent-key group or the same display text.
 */
using OblaRo.Extensions;
using System.ComponentModel;
using System.Linq;
using System.Windows.Input;

namespace OblaRo;

[ServiceRegistration(typeof(IWpfHotkey), typeof(IHotkey))]
public class WpfHotkey : Hotkey, IWpfHotkey
{
    #region Data Members

    private Key _key;
    private ModifierKeys _modifierKeys;

    #endregion

    #region Constructors

    public WpfHotkey()
    {
    }

    /// <summary>
    /// GetKey unwraps Key.System, so pressing Alt+F4 stores F4 with the Alt modifier rather than
    /// Key.System.
    /// </summary>
    public WpfHotkey(KeyEventArgs eventArgs)
    {
        Key = eventArgs.GetKey();
        ModifierKeys = eventArgs.GetModifierKeys();
    }

    /// <summary>
    /// When parsing fails, both fields keep their default None values, so the result reports
    /// IsNone.
    /// </summary>
    public WpfHotkey(string hotkeyString)
    {
        if (WpfKeyHelper.TryParse(hotkeyString, out var key, out var modifierKeys))
        {
            Key = key;
            ModifierKeys = modifierKeys;
        }
    }

    /// <summary>
    /// Each true flag adds its bit. For example, ctrl and shift set to true give Control|Shift.
    /// </summary>
    public WpfHotkey(bool ctrl, bool shift, bool alt, bool win, Key key)
    {
        if (ctrl)
        {
            ModifierKeys |= ModifierKeys.Control;
        }

        if (shift)
        {
            ModifierKeys |= ModifierKeys.Shift;
        }

        if (alt)
        {
            ModifierKeys |= ModifierKeys.Alt;
        }

        if (win)
        {
            ModifierKeys |= ModifierKeys.Windows;
        }

        Key = key;
    }

    public WpfHotkey(ModifierKeys modifierKeys, Key key)
    {
        ModifierKeys = modifierKeys;
        Key = key;
    }

    #endregion

    #region Methods

    /// <summary>
    /// Builds a new instance and fills it through CopyTo, which copies Key and ModifierKeys.
    /// </summary>
    public override IHotkey Clone(bool deepCopy = false)
    {
        var output = new WpfHotkey();
        CopyTo(output);
        return output;
    }

    public override void CopyTo(IHotkey destination, bool deepCopy = false)
    {
        // Destinations of any other IHotkey type are left unchanged.
        if (destination is WpfHotkey wpfDestination)
        {
            wpfDestination.Key = Key;
            wpfDestination.ModifierKeys = ModifierKeys;
        }
    }

    /// <summary>
    /// The modifiers must match exactly. After that, the checks are: the same key, then both keys
    /// in one EquivalentKeys group (OemMinus and Subtract, for example), and finally equal display
    /// text from the platform.
    /// </summary>
    public override bool IsEquivalent(object other, Tolerance tolerance)
    {
        if (other is WpfHotkey hotkey)
        {
            if (hotkey.ModifierKeys != ModifierKeys)
            {
                return false;
            }

            if (hotkey.Key == Key)
            {
                return true;
            }

            foreach (var equivalents in WpfKeyHelper.EquivalentKeys)
            {
                if (equivalents.Contains(Key) && equivalents.Contains(hotkey.Key))
                {
                    return true;
                }
            }

            return DisplayName == hotkey.DisplayName;
        }

        return false;
    }

    public override bool TryGetDigit(out int digit)
    {
        var key = Key;
        // The digit is the offset from D0 or NumPad0, which relies on consecutive enum values. For
        // example, NumPad7 minus NumPad0 gives 7.
        if (key >= Key.D0 && key <= Key.D9)
        {
            digit = key - Key.D0;
            return true;
        }

        if (key >= Key.NumPad0 && key <= Key.NumPad9)
        {
            digit = key - Key.NumPad0;
            return true;
        }

        // Any non-digit key yields -1 and false.
        digit = -1;
        return false;
    }

    public override string ToString()
    {
        return DisplayName;
    }

    #endregion

    #region Properties

    /// <summary>
    /// Returns True if both the key is known and the modifiers are valid.
    /// </summary>
    public bool IsValid => WpfKeyHelper.Symbols.TryGetValue(Key, out _) && WpfKeyHelper.IsValidHotkeyModifier(ModifierKeys);

    /// <summary>
    /// A modifier pressed alone, with Key.None, does not count as none.
    /// </summary>
    public override bool IsNone => Key == Key.None && ModifierKeys == ModifierKeys.None;

    public Key Key
    {
        get => _key;
        set
        {
            Notifier.SetProperty(ref _key, value);
            // DisplayName is derived from both fields, so listeners are told it changed as well.
            OnPropertyChanged(nameof(DisplayName));
        }
    }

    public ModifierKeys ModifierKeys
    {
        get => _modifierKeys;
        set
        {
            Notifier.SetProperty(ref _modifierKeys, value);
            OnPropertyChanged(nameof(DisplayName));
        }
    }

    public override string DisplayName => WpfKeyHelper.KeyToString(_key, _modifierKeys);

    #endregion
}
