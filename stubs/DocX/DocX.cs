// Stand-in for DocX (not served here): a .docx file, opened and saved through DocumentFormat.OpenXml;
// its parts' XML is edited as XElements and written back on Save.
using System.Xml.Linq;
using DocumentFormat.OpenXml.Packaging;
using static Novacode.WordXml;

namespace Novacode;

public class DocX : Document, IDisposable
{
    private readonly WordprocessingDocument _package;
    private readonly MemoryStream? _loaded;
    private readonly string? _path;
    private readonly List<(FooterPart Part, Footer Footer)> _footers = new();

    private DocX(WordprocessingDocument package, XDocument content, MemoryStream? loaded = null, string? path = null)
        : base(content)
    {
        _package = package;
        _loaded = loaded;
        _path = path;
    }

    public Document Document => this;

    public PageLayout PageLayout => new(SectPr);

    /// <summary>Page width in points.</summary>
    public float PageWidth
    {
        get => ((int?)Child(SectPr, "pgSz").Attribute(W + "w") ?? 0) / 20f;
        set => Set(SectPr, "pgSz", ("w", (int)Math.Round(value * 20)));
    }

    /// <summary>Page height in points.</summary>
    public float PageHeight
    {
        get => ((int?)Child(SectPr, "pgSz").Attribute(W + "h") ?? 0) / 20f;
        set => Set(SectPr, "pgSz", ("h", (int)Math.Round(value * 20)));
    }

    /// <summary>Whether the first page takes its own header and footer.</summary>
    public bool DifferentFirstPage
    {
        get => SectPr.Element(W + "titlePg") != null;
        set
        {
            if (value)
                Child(SectPr, "titlePg");
            else
                SectPr.Element(W + "titlePg")?.Remove();
        }
    }

    public Footers Footers { get; } = new();

    /// <summary>A new document (US Letter, one-inch margins) written into the stream.</summary>
    public static DocX Create(Stream stream)
    {
        var package = WordprocessingDocument.Create(stream, DocumentFormat.OpenXml.WordprocessingDocumentType.Document);
        package.AddMainDocumentPart();
        var content = new XDocument(new XElement(W + "document",
            new XAttribute(XNamespace.Xmlns + "w", W), new XAttribute(XNamespace.Xmlns + "r", R),
            new XElement(W + "body", new XElement(W + "sectPr",
                new XElement(W + "pgSz", new XAttribute(W + "w", 12240), new XAttribute(W + "h", 15840)),
                new XElement(W + "pgMar", new XAttribute(W + "top", 1440), new XAttribute(W + "right", 1440),
                    new XAttribute(W + "bottom", 1440), new XAttribute(W + "left", 1440), new XAttribute(W + "header", 720),
                    new XAttribute(W + "footer", 720), new XAttribute(W + "gutter", 0))))));
        return new DocX(package, content);
    }

    /// <summary>Reads a .docx file; Save writes it back to the same path.</summary>
    public static DocX Load(string filename)
    {
        var memory = new MemoryStream();
        using (var file = File.OpenRead(filename))
            file.CopyTo(memory);
        var package = WordprocessingDocument.Open(memory, true);
        using var part = package.MainDocumentPart!.GetStream();
        return new DocX(package, XDocument.Load(part), memory, filename);
    }

    /// <summary>Adds the default (odd) and first-page footers, each holding an empty paragraph.</summary>
    public void AddFooters()
    {
        Footers.odd = AddFooter("default");
        Footers.first = AddFooter("first");
    }

    public void Save()
    {
        Write(_package.MainDocumentPart!, Content);
        foreach (var (part, footer) in _footers)
            Write(part, footer.Document);
        _package.Save();
        if (_path != null)
            File.WriteAllBytes(_path, _loaded!.ToArray());
    }

    public void Dispose()
    {
        _package.Dispose();
        _loaded?.Dispose();
    }

    private Footer AddFooter(string type)
    {
        var part = _package.MainDocumentPart!.AddNewPart<FooterPart>();
        var footer = new Footer(new XDocument(new XElement(W + "ftr",
            new XAttribute(XNamespace.Xmlns + "w", W), new XAttribute(XNamespace.Xmlns + "r", R), NewParagraph())));
        _footers.Add((part, footer));
        // Header and footer references come before a section's other properties.
        var reference = new XElement(W + "footerReference", new XAttribute(W + "type", type),
            new XAttribute(R + "id", _package.MainDocumentPart.GetIdOfPart(part)));
        SectPr.AddFirst(reference);
        return footer;
    }

    private static void Write(OpenXmlPart part, XDocument content)
    {
        using var stream = part.GetStream(FileMode.Create, FileAccess.Write);
        content.Save(stream);
    }
}
