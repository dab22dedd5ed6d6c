/*
 * Text styling enums. Weights run in steps of one hundred from 100 to 1000, and each numeric alias
 * shares its value with the matching named weight. Horizontal alignment has three options, while
 * vertical alignment has three positions plus Fit.
 */
namespace OblaRo.Drawing;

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

    // The numeric names the WPF font mapping uses.
    W100 = Thin,
    W200 = ExtraLight,
    W300 = Light,
    W400 = Normal,
    W500 = Medium,
    W600 = SemiBold,
    W700 = Bold,
    W800 = ExtraBold,
    W900 = Black,
    W1000 = ExtraBlack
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
    Fit
}
