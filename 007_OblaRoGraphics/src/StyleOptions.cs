namespace OblaRo.Graphics;

/// <summary>
/// Drawing options of a style.
/// </summary>
public sealed record StyleOptions(StrokeDrawOrderPolicy StrokeDrawingOrder = StrokeDrawOrderPolicy.FillBehind)
{
    public static StyleOptions Default { get; } = new();
}
