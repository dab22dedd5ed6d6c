namespace OblaRo.Graphics.Interaction;

/// <summary>
/// Held modifiers that change what a pointer action does.
/// </summary>
public enum PointerActionModifier
{
    Pan,
    MultiSelect,
    AngleConstraint,
    AlternateDrawingMode,
    AlternateSelectionIndicator,
    Scroll,
    Constrain,
    ConstrainAxis,
    Symmetric,
    FreeformHandle,
    Precise,
    Local,
    Reset,
    ReverseTransition,
}
