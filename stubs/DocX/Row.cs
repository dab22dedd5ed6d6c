// Stand-in for DocX (not served here): a table row (w:tr).
using System.Xml.Linq;
using static Novacode.WordXml;

namespace Novacode;

public class Row
{
    internal Row(XElement xml) => Xml = xml;

    public XElement Xml { get; }

    public List<Cell> Cells => Xml.Elements(W + "tc").Select(c => new Cell(c)).ToList();

    public List<Paragraph> Paragraphs => Xml.Descendants(W + "p").Select(p => new Paragraph(p)).ToList();

    /// <summary>A header row repeats at the top of each page the table runs onto.</summary>
    public bool TableHeader
    {
        get => Xml.Element(W + "trPr")?.Element(W + "tblHeader") != null;
        set
        {
            if (value)
                Child(Props(Xml, "trPr"), "tblHeader");
            else
                Xml.Element(W + "trPr")?.Element(W + "tblHeader")?.Remove();
        }
    }

    /// <summary>
    /// Merges the cells from startIndex to endIndex (inclusive) into the first of them, which keeps
    /// the paragraphs of all of them and spans their grid columns and width.
    /// </summary>
    public void MergeCells(int startIndex, int endIndex)
    {
        var cells = Xml.Elements(W + "tc").ToList();
        var first = cells[startIndex];
        var tcPr = Props(first, "tcPr");
        int span = 0, width = 0;
        for (int i = startIndex; i <= endIndex; i++)
        {
            var props = cells[i].Element(W + "tcPr");
            span += (int?)props?.Element(W + "gridSpan")?.Attribute(W + "val") ?? 1;
            width += (int?)props?.Element(W + "tcW")?.Attribute(W + "w") ?? 0;
            if (i > startIndex)
            {
                first.Add(cells[i].Elements(W + "p"));
                cells[i].Remove();
            }
        }
        Set(tcPr, "tcW", ("w", width), ("type", "dxa"));
        Set(tcPr, "gridSpan", ("val", span));
    }
}
