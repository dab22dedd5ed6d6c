// Stand-in for QuestPDF (not served here): one page, its size in points and its content.
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace QuestPDF.Fluent;

public sealed class PageDescriptor
{
    // US Letter until a size is set.
    internal float Width { get; private set; } = 612;

    internal float Height { get; private set; } = 792;

    internal Container Root { get; } = new();

    public void Size(PageSize pageSize) => Size(pageSize.Width, pageSize.Height);

    public void Size(float width, float height)
    {
        Width = width;
        Height = height;
    }

    public IContainer Content() => Root;
}
