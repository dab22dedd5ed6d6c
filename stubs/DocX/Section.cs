// Stand-in for DocX (not served here): a section of a document, given by its w:sectPr and its paragraphs.
using System.Xml.Linq;
using static Novacode.WordXml;

namespace Novacode;

public class Section
{
    public Section(Document document, XElement xml)
    {
        Document = document;
        Xml = xml;
    }

    public Document Document { get; }

    /// <summary>The section's properties (w:sectPr).</summary>
    public XElement Xml { get; }

    public List<Paragraph> SectionParagraphs { get; set; } = new();

    /// <summary>The (outermost) tables that hold paragraphs of the section.</summary>
    public List<Table> Tables => SectionParagraphs
        .Select(p => p.Xml.Ancestors(W + "tbl").LastOrDefault())
        .Where(t => t != null)
        .Distinct()
        .Select(t => new Table(t!))
        .ToList();
}
