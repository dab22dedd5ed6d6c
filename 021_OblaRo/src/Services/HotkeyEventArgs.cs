/*
 * Event data for a hotkey press: the hotkey, the view model it came from, and a settable handled
 * flag.
 */
using OblaRo.ViewModels;

namespace OblaRo.Services;

public class HotkeyEventArgs : EventArgs
{
    public HotkeyEventArgs(IHotkey hotkey, IViewModel source)
    {
        Hotkey = hotkey;
        Source = source;
    }
    public bool IsHandled { get; set; }
    public IHotkey Hotkey { get; }
    public IViewModel Source { get; }
}
