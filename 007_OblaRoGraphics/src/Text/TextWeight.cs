namespace OblaRo.Graphics.Text;

/// <summary>
/// Font weight on the usual 100-step scale.
/// </summary>
public enum TextWeight
{
    Thin = 100,
    ExtraLight = 200,
    Light = 300,
    Normal = 400,
    Medium = 500,
    SemiBold = 600,
    Bold = 700,
    ExtraBold = 800,
    Black = 900,
    ExtraBlack = 1000,
}
