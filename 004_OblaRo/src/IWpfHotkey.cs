using System.Windows.Input;

namespace OblaRo;

/// <summary>
/// A hotkey made of a WPF key and modifiers.
/// </summary>
public interface IWpfHotkey : IHotkey
{
    Key Key { get; set; }

    ModifierKeys ModifierKeys { get; set; }

    /// <summary>
    /// Whether the key has a symbol and the modifiers may make a hotkey.
    /// </summary>
    bool IsValid { get; }
}
