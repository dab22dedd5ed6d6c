/*
 * Opens PDFs made on the spot with iTextSharp through an Autofac container, as the media provider
 * would, and checks page counts, page sizes and stamp handling. Each test object owns a temporary
 * folder that Dispose deletes. The container's media context is a DispatchProxy that answers only
 * its file manager, so opening a document that reaches any other member fails with that member's
 * name. CreatePdf writes a Letter page and an A5 page, optionally with a named stamp. The tests
 * then resolve the document factory, and Annotations re-reads the one-page PDF a page writes to
 * count what survived stamp suppression.
 */
using System.Reflection;
using Autofac;
using iTextSharp.text;
using iTextSharp.text.pdf;
using OblaRo.IO;
using OblaRo.Media;
using OblaRo.Spatial;
using PdfDocument = iTextSharp.text.Document;

namespace OblaRo.Tests.Integrations;

public sealed class TextSharpPdfDocumentTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new test object for every test, so each test gets its own folder and the same
    /// file name never clashes between tests.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("OblaRo.Tests.").FullName;

    public void Dispose() => Directory.Delete(_folder, true);

    /// <summary>
    /// Opens documents through the container factory, as the media provider does.
    /// </summary>
    private static IContainer BuildContainer()
    {
        // The proxy stands in for the whole IMediaContext interface; every call lands in
        // MediaContextProxy.Invoke.
        var mediaContext = DispatchProxy.Create<IMediaContext, MediaContextProxy>();
        ((MediaContextProxy)(object)mediaContext).FileManager = new FileManager(null!, null!, null!, null!);

        var builder = new ContainerBuilder();
        // Registers from the assembly that holds TextSharpPdfDocument, which is where the
        // Func<string, IEditablePdfDocument> factory resolved by the tests comes from.
        builder.Register(typeof(TextSharpPdfDocument).Assembly);
        // RegisterInstance takes the static type, so the proxy is served as IMediaContext.
        builder.RegisterInstance(mediaContext);
        return builder.Build();
    }

    /// <summary>
    /// Writes a Letter page and an A5 page; the first carries a stamp annotation named
    /// <paramref name="stampName"/> when one is given.
    /// </summary>
    private string CreatePdf(string? stampName = null)
    {
        // Every call writes to the same name and FileMode.Create overwrites it; each test calls
        // this once.
        var path = Path.Combine(_folder, "made.pdf");
        using (var stream = new FileStream(path, FileMode.Create))
        {
            // Letter is 612 by 792 points, which the first size assertion expects.
            var document = new PdfDocument(PageSize.Letter);
            var writer = PdfWriter.GetInstance(document, stream);
            document.Open();
            document.Add(new Paragraph("one"));
            if (stampName != null)
            {
                var stamp = PdfAnnotation.CreateStamp(writer, new iTextSharp.text.Rectangle(100, 100, 200, 150), null, stampName);
                // The stamp gets the name twice, as its icon name and as its /NM entry.
                stamp.Put(PdfName.Nm, new PdfString(stampName, PdfObject.TEXT_UNICODE));
                writer.AddAnnotation(stamp);
            }
            // The new size takes effect at the next NewPage, so only page 2 is A5 (420 by 595
            // points).
            document.SetPageSize(PageSize.A5);
            document.NewPage();
            document.Add(new Paragraph("two"));
            document.Close();
        }

        return path;
    }

    [Fact]
    public void OpensAPdfWithItsPagesAndPageSizes()
    {
        using var container = BuildContainer();
        using var document = container.Resolve<Func<string, IEditablePdfDocument>>()(CreatePdf());

        // Pages are numbered from 1, so the valid pages are 1 and 2, and both 0 and 3 throw
        // ArgumentException.
        Assert.Equal(2, document.GetPageCount());
        Assert.Equal(new Size(612, 792), document.GetPage(1).GetSourceDimensions());
        Assert.Equal(new Size(420, 595), document.GetPage(2).GetSourceDimensions());
        Assert.Equal(2, document.GetPage(2).PageNumber);
        Assert.Throws<ArgumentException>(() => document.GetPage(3));
        Assert.Throws<ArgumentException>(() => document.GetPage(0));
    }

    [Fact]
    public void WritesOnePageLeavingOutTheStampsOfAName()
    {
        using var container = BuildContainer();
        using var document = container.Resolve<Func<string, IEditablePdfDocument>>()(CreatePdf("OblaRoSticker"));
        var page = document.GetPage(1);

        Assert.True(page.HasStamp("OblaRoSticker"));
        Assert.False(page.HasStamp("Other"));
        // Page 2 has no annotations, so even the wildcard finds none there.
        Assert.False(document.GetPage(2).HasStamp("*"));

        // Suppressing "Other" keeps the one stamp. Suppressing its own name, or "*", which matches
        // any name, leaves zero annotations.
        Assert.Equal(1, Annotations(page, "Other"));
        Assert.Equal(0, Annotations(page, "OblaRoSticker"));
        Assert.Equal(0, Annotations(page, "*"));
    }

    /// <summary>
    /// Counts the annotations of the one-page PDF the page writes.
    /// </summary>
    private static int Annotations(IEditablePdfPage page, string suppressStampsWithName)
    {
        using var output = new MemoryStream();
        // WritePage writes page 1 alone as a complete PDF into the stream.
        page.WritePage(output, suppressStampsWithName);

        using var reader = new PdfReader(output.ToArray());
        Assert.Equal(1, reader.NumberOfPages);
        // A page with no /Annots array counts as 0.
        return reader.GetPageN(1).GetAsArray(PdfName.Annots)?.Size ?? 0;
    }

    /// <summary>
    /// The media context, of which opening a document uses only the file manager.
    /// </summary>
    public class MediaContextProxy : DispatchProxy
    {
        public IFileManager? FileManager { get; set; }

        /// <summary>
        /// A property read arrives as a call to its getter method, "get_FileManager". Every other
        /// member throws NotSupportedException naming it.
        /// </summary>
        protected override object? Invoke(MethodInfo? targetMethod, object?[]? args) =>
            targetMethod?.Name == "get_FileManager" ? FileManager : throw new NotSupportedException(targetMethod?.Name);
    }
}
