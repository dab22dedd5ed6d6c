namespace OblaRo.Graphics;

/// <summary>
/// How a visual's pixels combine with what is already drawn, named after the compositing
/// operators. Normal, the default, paints over like SrcOver.
/// </summary>
public enum BlendMode
{
    Normal,
    Clear,
    Src,
    Dst,
    SrcOver,
    DstOver,
    SrcIn,
    DstIn,
    SrcOut,
    DstOut,
    SrcATop,
    DstATop,
    Xor,
    Plus,
    Modulate,
    Screen,
    Overlay,
    Darken,
    Lighten,
    ColorDodge,
    ColorBurn,
    HardLight,
    SoftLight,
    Difference,
    Exclusion,
    Multiply,
    Hue,
    Saturation,
    Color,
    Luminosity,

    // The renderer's names for the same operators.
    Source = Src,
    Destination = Dst,
    SourceOver = SrcOver,
    DestinationOver = DstOver,
    SourceIn = SrcIn,
    DestinationIn = DstIn,
    SourceOut = SrcOut,
    DestinationOut = DstOut,
    SourceAtop = SrcATop,
    DestinationAtop = DstATop,
    ExclusiveOr = Xor,
    Exclude = Exclusion,
}
