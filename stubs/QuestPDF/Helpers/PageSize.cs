// Stand-in for QuestPDF (not served here): a page size in points (1/72 inch).
namespace QuestPDF.Helpers;

public sealed class PageSize
{
    public PageSize(float width, float height)
    {
        Width = width;
        Height = height;
    }

    public float Width { get; }

    public float Height { get; }
}
