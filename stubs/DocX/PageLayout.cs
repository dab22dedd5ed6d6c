// Stand-in for DocX (not served here): the page layout of the document's last section.
using System.Xml.Linq;
using static Novacode.WordXml;

namespace Novacode;

public class PageLayout
{
    private readonly XElement _sectPr;

    internal PageLayout(XElement sectPr) => _sectPr = sectPr;

    /// <summary>Setting it swaps the page's width and height where they don't match it.</summary>
    public Orientation Orientation
    {
        get => (string?)Child(_sectPr, "pgSz").Attribute(W + "orient") == "landscape" ? Orientation.Landscape : Orientation.Portrait;
        set
        {
            var pgSz = Child(_sectPr, "pgSz");
            int width = (int?)pgSz.Attribute(W + "w") ?? 0, height = (int?)pgSz.Attribute(W + "h") ?? 0;
            if ((value == Orientation.Landscape) != (width > height))
                Set(_sectPr, "pgSz", ("w", height), ("h", width));
            pgSz.SetAttributeValue(W + "orient", value == Orientation.Landscape ? "landscape" : null);
        }
    }
}
