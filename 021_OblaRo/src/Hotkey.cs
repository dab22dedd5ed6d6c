/*
 * Abstract observable hotkey base; the explicit ICanClone.Clone forwards to the typed Clone, so
 * both interfaces produce the same copy.
 */
namespace OblaRo;

public abstract class Hotkey : ObservableObject, IHotkey
{
    public abstract bool TryGetDigit(out int digit);
    public abstract void CopyTo(IHotkey destination, bool deepCopy = false);
    public abstract IHotkey Clone(bool deepCopy);
    public abstract bool IsNone { get; }
    public abstract string DisplayName { get; }
    
    object ICanClone.Clone(bool deepCopy) => Clone(deepCopy);
}
