namespace OblaRo.Drawing;

/// <summary>
/// Rounded is the first member and therefore the default joint style. Round names the same
/// style and Miter the same as Angled, as in the scene engine's enum that this one converts to by name.
/// </summary>
public enum StrokeJointStyle
{
    Rounded,
    Angled,
    Round = Rounded,
    Miter = Angled,
    Mitered = Angled
}
