namespace OblaRo.Drawing;

/// <summary>
/// Rounded is the first member and therefore the default joint style.
/// </summary>
public enum StrokeJointStyle
{
    Rounded,
    Angled
}
