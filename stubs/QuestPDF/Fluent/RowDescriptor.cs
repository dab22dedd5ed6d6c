// Stand-in for QuestPDF (not served here): the items of a row, which share its width.
using QuestPDF.Infrastructure;
using SkiaSharp;

namespace QuestPDF.Fluent;

public sealed class RowDescriptor
{
    private readonly List<Container> _items = new();

    /// <summary>An item whose width is an equal share of the row.</summary>
    public IContainer RelativeItem()
    {
        var item = new Container();
        _items.Add(item);
        return item;
    }

    internal void Draw(SKCanvas canvas, SKRect area)
    {
        float width = area.Width / Math.Max(1, _items.Count);
        for (int i = 0; i < _items.Count; i++)
        {
            float left = area.Left + (i * width);
            _items[i].Draw(canvas, new SKRect(left, area.Top, left + width, area.Bottom));
        }
    }
}
