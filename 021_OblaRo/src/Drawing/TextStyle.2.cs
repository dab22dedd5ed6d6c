namespace OblaRo.Drawing;

/// <summary>
/// Values step by 100 on the usual font weight scale, so Normal is 400 and Bold is 700;
/// default(TextWeight) is 0, which matches no member.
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
    ExtraBlack = 1000
}

public enum TextAlign
{
    Left,
    Center,
    Right
}

public enum VerticalAlign
{
    Top,
    Middle,
    Bottom,
    /// <summary>
    /// Fit is a fourth option beside the three positional alignments.
    /// </summary>
    Fit
}
