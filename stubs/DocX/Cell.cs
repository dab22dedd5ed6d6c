// Stand-in for DocX (not served here): a table cell (w:tc).
using System.Xml.Linq;
using static Novacode.WordXml;

namespace Novacode;

public class Cell
{
    internal Cell(XElement xml) => Xml = xml;

    public XElement Xml { get; }

    public List<Paragraph> Paragraphs => Xml.Elements(W + "p").Select(p => new Paragraph(p)).ToList();

    /// <summary>Left margin in points.</summary>
    public double MarginLeft { set => SetMargin("left", value); }

    /// <summary>Right margin in points.</summary>
    public double MarginRight { set => SetMargin("right", value); }

    public System.Drawing.Color FillColor
    {
        set => Set(Props(Xml, "tcPr"), "shd", ("val", "clear"), ("color", "auto"), ("fill", Hex(value.R, value.G, value.B)));
    }

    public Paragraph InsertParagraph()
    {
        var p = NewParagraph();
        Xml.Add(p);
        return new Paragraph(p);
    }

    public void SetBorder(TableCellBorderType borderType, Border border)
    {
        var borders = Child(Props(Xml, "tcPr"), "tcBorders");
        // Only the border's style is used here, and size, spacing and colour are written as fixed
        // values (sz 4, space 0, auto). DocX writes those three from the Border passed in.
        Set(borders, borderType.ToString().ToLowerInvariant(),
            ("val", border.Tcbs.ToString()["Tcbs_".Length..]), ("sz", 4), ("space", 0), ("color", "auto"));
    }

    private void SetMargin(string side, double points) =>
        Set(Child(Props(Xml, "tcPr"), "tcMar"), side, ("w", (int)Math.Round(points * 20)), ("type", "dxa"));
}
