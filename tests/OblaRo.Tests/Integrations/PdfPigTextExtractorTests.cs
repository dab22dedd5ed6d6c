/*
 * Builds a one-page PDF in memory with SkiaSharp and reads it back through the IPdfTextExtractor
 * that the extractor's assembly registers. It checks the words and their boxes, which are given as
 * fractions of the page size.
 */
using Autofac;
using OblaRo.Media;
using OblaRo.Services.TextRecognition;
using SkiaSharp;

namespace OblaRo.Tests.Integrations;

public sealed class PdfPigTextExtractorTests
{
    [Fact]
    public void GivesAPagesWordsWithTheirBoxesTopDown()
    {
        var pdf = new MemoryStream();
        using (var document = SKDocument.CreatePdf(pdf))
        {
            var canvas = document.BeginPage(612, 792);
            using var font = new SKFont(SKTypeface.FromFamilyName("Liberation Sans"), 24);
            canvas.DrawText("Hello world", 72, 100, font, new SKPaint { Color = SKColors.Black });
            document.EndPage();
        }
        // The document is disposed first so the whole PDF is in the stream, then the stream is
        // rewound for reading.
        pdf.Position = 0;

        var builder = new ContainerBuilder();
        builder.Register(typeof(PdfPigTextExtractor).Assembly);
        using var session = builder.Build().Resolve<IPdfTextExtractor>().Open(pdf);

        Assert.Equal(1, session.PageCount);
        // Pages are numbered from 1.
        var page = session.GetPage(1);
        Assert.Equal(new[] { "Hello", "world" }, page.Words);
        Assert.Equal(2, page.Boxes.Count);
        Assert.Equal(612, page.Width, 1);
        Assert.Equal(0, page.UnmappedGlyphs);

        // The baseline at 100 points from the top puts the words' bottoms near 100/792, their tops
        // above it, and "world" to the right of "Hello".
        var hello = page.Boxes[0];
        var world = page.Boxes[1];
        // The text starts 72 points across a 612-point page, so the box's X is 72/612.
        Assert.Equal(72 / 612f, hello.X, 0.01f);
        Assert.InRange(hello.Bottom, 100 / 792f - 0.005f, 100 / 792f + 0.02f);
        Assert.InRange(hello.Y, 0.08f, 100 / 792f - 0.01f);
        Assert.True(world.X > hello.Right);
        Assert.Equal(hello.Bottom, world.Bottom, 0.005f);
    }
}
