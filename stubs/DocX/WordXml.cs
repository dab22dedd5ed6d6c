// Stand-in for DocX (not served here): helpers that keep WordprocessingML child elements in schema order.
using System.Xml.Linq;

namespace Novacode;

internal static class WordXml
{
    internal static readonly XNamespace W = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";
    internal static readonly XNamespace R = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";

    // Schema order of the children this stand-in writes, per properties element.
    private static readonly string[] Order =
    {
        "footerReference", "pgSz", "pgMar", "titlePg",                   // sectPr
        "keepLines", "spacing", "jc",                                    // pPr
        "b", "color", "sz", "szCs", "u",                                 // rPr
        "tcW", "gridSpan", "vMerge", "tcBorders", "shd", "tcMar",         // tcPr
        "top", "left", "bottom", "right",                                // tcBorders, tcMar
        "tblW", "tblLayout",                                             // tblPr
    };

    /// <summary>The properties element (pPr, rPr, tcPr...) of an element, added as its first child when missing.</summary>
    internal static XElement Props(XElement parent, string name)
    {
        var props = parent.Element(W + name);
        if (props == null)
        {
            props = new XElement(W + name);
            parent.AddFirst(props);
        }
        return props;
    }

    /// <summary>The child of that name, added in schema order when missing.</summary>
    internal static XElement Child(XElement parent, string name)
    {
        var child = parent.Element(W + name);
        if (child != null)
            return child;
        child = new XElement(W + name);
        int rank = Array.IndexOf(Order, name);
        var next = parent.Elements().FirstOrDefault(e => e.Name.Namespace == W && Array.IndexOf(Order, e.Name.LocalName) > rank);
        if (next != null)
            next.AddBeforeSelf(child);
        else
            parent.Add(child);
        return child;
    }

    /// <summary>Sets w:val (and any further w: attributes) on the child of that name.</summary>
    internal static XElement Set(XElement parent, string name, params (string Attribute, object Value)[] attributes)
    {
        var child = Child(parent, name);
        foreach (var (attribute, value) in attributes)
            child.SetAttributeValue(W + attribute, value);
        return child;
    }

    internal static string Hex(byte r, byte g, byte b) => $"{r:X2}{g:X2}{b:X2}";

    internal static XElement NewParagraph() => new(W + "p");

    internal static XElement NewCell(int widthTwips) =>
        new(W + "tc", new XElement(W + "tcPr", new XElement(W + "tcW", new XAttribute(W + "w", widthTwips), new XAttribute(W + "type", "dxa"))), NewParagraph());
}
