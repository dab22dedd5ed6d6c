/*
 * Gives any implementing type a read-only IHotkey property.
 */
namespace OblaRo
{
    public interface IHasHotkey
    {
        IHotkey Hotkey { get; }
    }
}
