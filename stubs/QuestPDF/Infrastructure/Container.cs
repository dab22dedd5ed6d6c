// Stand-in for QuestPDF (not served here): the slot behind IContainer; its content draws into a given area.
using SkiaSharp;

namespace QuestPDF.Infrastructure;

internal sealed class Container : IContainer
{
    public Action<SKCanvas, SKRect>? Content { get; set; }

    public void Draw(SKCanvas canvas, SKRect area) => Content?.Invoke(canvas, area);
}
