// Stand-in for DocX (not served here): the main document's content; Xml is its w:document root element.
using System.Xml.Linq;
using static Novacode.WordXml;

namespace Novacode;

public class Document
{
    /// <summary>The WordprocessingML namespace.</summary>
    public static readonly XNamespace w = W;

    internal Document(XDocument content) => Content = content;

    internal XDocument Content { get; }

    public XElement Xml => Content.Root!;

    internal XElement Body => Xml.Element(W + "body")!;

    /// <summary>The body's own w:sectPr, which describes the last section.</summary>
    internal XElement SectPr => Body.Element(W + "sectPr") ?? AddLast(new XElement(W + "sectPr"));

    /// <summary>Every paragraph, those in tables included, in document order.</summary>
    public List<Paragraph> Paragraphs => Xml.Descendants(W + "p").Select(p => new Paragraph(p)).ToList();

    /// <summary>The tables that no other table holds.</summary>
    public List<Table> Tables => Xml.Descendants(W + "tbl").Where(t => !t.Ancestors(W + "tbl").Any()).Select(t => new Table(t)).ToList();

    public Paragraph InsertParagraph() => new(AddLast(NewParagraph()));

    public Paragraph InsertParagraph(string text) => InsertParagraph().Append(text);

    /// <summary>Adds a table whose columns share the width between the page margins.</summary>
    public Table InsertTable(int rowCount, int columnCount)
    {
        var pgSz = Child(SectPr, "pgSz");
        var pgMar = Child(SectPr, "pgMar");
        int width = ((int?)pgSz.Attribute(W + "w") ?? 12240) - ((int?)pgMar.Attribute(W + "left") ?? 1440) - ((int?)pgMar.Attribute(W + "right") ?? 1440);
        var table = Table.Create(rowCount, columnCount, width);
        AddLast(table.Xml);
        return table;
    }

    /// <summary>Adds body content at the end, before the body's own w:sectPr.</summary>
    private XElement AddLast(XElement element)
    {
        var sectPr = Body.Element(W + "sectPr");
        if (sectPr != null && element.Name != W + "sectPr")
            sectPr.AddBeforeSelf(element);
        else
            Body.Add(element);
        return element;
    }
}
