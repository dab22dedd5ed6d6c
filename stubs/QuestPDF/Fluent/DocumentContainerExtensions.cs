// Stand-in for QuestPDF (not served here): adding pages to a document and writing it as PDF through SkiaSharp.
using QuestPDF.Infrastructure;
using SkiaSharp;

namespace QuestPDF.Fluent;

public static class DocumentContainerExtensions
{
    /// <summary>Adds a page; the handler describes it at once.</summary>
    public static void Page(this IDocumentContainer container, Action<PageDescriptor> handler)
    {
        var page = new PageDescriptor();
        handler(page);
        ((PageList)container).Pages.Add(page);
    }

    /// <summary>Composes the document and writes its pages to a PDF file.</summary>
    public static void GeneratePdf(this IDocument document, string filePath)
    {
        var pages = new PageList();
        document.Compose(pages);

        using var pdf = SKDocument.CreatePdf(filePath)
            ?? throw new IOException($"Cannot write PDF '{filePath}'.");
        foreach (var page in pages.Pages)
        {
            SKCanvas canvas = pdf.BeginPage(page.Width, page.Height);
            page.Root.Draw(canvas, new SKRect(0, 0, page.Width, page.Height));
            pdf.EndPage();
        }
        pdf.Close();
    }

    private sealed class PageList : IDocumentContainer
    {
        public List<PageDescriptor> Pages { get; } = new();
    }
}
