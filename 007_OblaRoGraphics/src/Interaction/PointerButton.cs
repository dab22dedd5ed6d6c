namespace OblaRo.Graphics.Interaction;

/// <summary>
/// The button whose state changed in a pointer action; None for moves and drags.
/// </summary>
public enum PointerButton
{
    None,
    Left,
    Middle,
    Right,
    Primary = Left,
    Secondary = Right,
}
