namespace OblaRo.Drawing;

/// <summary>
/// A drawing whose style is of type <typeparamref name="TStyle"/>; see
/// <see cref="CanvasDrawing{TStyle}"/>.
/// </summary>
public interface ICanvasDrawing<out TStyle> : ICanvasDrawing
    where TStyle : Style
{
    new TStyle Style { get; }
}
