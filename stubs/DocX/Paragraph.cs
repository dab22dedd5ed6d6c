// Stand-in for DocX (not served here): a w:p element. Formatting methods apply to the text that this
// object added last (InsertParagraph's text, Append, AppendLine).
using System.Xml.Linq;
using static Novacode.WordXml;

namespace Novacode;

public class Paragraph
{
    private List<XElement> _lastRuns = new();

    internal Paragraph(XElement xml) => Xml = xml;

    public XElement Xml { get; }

    /// <summary>The paragraph's text; tabs and line breaks read as '\t' and '\n'.</summary>
    public string Text => string.Concat(Xml.Descendants().Select(e => e.Name.LocalName switch
    {
        "t" when e.Name.Namespace == W => e.Value,
        "tab" when e.Parent?.Name == W + "r" => "\t",
        "br" when e.Name.Namespace == W => "\n",
        _ => string.Empty,
    }));

    public Alignment Alignment
    {
        get => (string?)Xml.Element(W + "pPr")?.Element(W + "jc")?.Attribute(W + "val") == "center" ? Alignment.center : Alignment.left;
        set => Set(Props(Xml, "pPr"), "jc", ("val", value.ToString()));
    }

    /// <summary>Adds the text in one run at the end; each line break in it becomes a w:br.</summary>
    public Paragraph Append(string text)
    {
        var run = new XElement(W + "r");
        string[] lines = text.Replace("\r\n", "\n").Split('\n');
        for (int i = 0; i < lines.Length; i++)
        {
            if (i > 0)
                run.Add(new XElement(W + "br"));
            if (lines[i].Length > 0)
                run.Add(new XElement(W + "t", new XAttribute(XNamespace.Xml + "space", "preserve"), lines[i]));
        }
        Xml.Add(run);
        _lastRuns = new List<XElement> { run };
        return this;
    }

    public Paragraph AppendLine(string text) => Append(text + "\n");

    public Paragraph Bold() => Format(rPr => Child(rPr, "b"));

    public Paragraph FontSize(double fontSize)
    {
        // w:sz counts half-points.
        int halfPoints = (int)Math.Round(fontSize * 2);
        return Format(rPr =>
        {
            Set(rPr, "sz", ("val", halfPoints));
            Set(rPr, "szCs", ("val", halfPoints));
        });
    }

    public Paragraph Color(byte r, byte g, byte b) => Format(rPr => Set(rPr, "color", ("val", Hex(r, g, b))));

    public Paragraph UnderlineStyle(UnderlineStyle underlineStyle) =>
        Format(rPr => Set(rPr, "u", ("val", underlineStyle == Novacode.UnderlineStyle.singleLine ? "single" : "none")));

    public Paragraph UnderlineColor(System.Drawing.Color underlineColor) =>
        Format(rPr => Set(rPr, "u", ("color", Hex(underlineColor.R, underlineColor.G, underlineColor.B))));

    public Paragraph SpacingBefore(double spacingBefore)
    {
        // Points to twentieths of a point.
        Set(Props(Xml, "pPr"), "spacing", ("before", (int)Math.Round(spacingBefore * 20)));
        return this;
    }

    public Paragraph KeepLinesTogether(bool keepTogether = true)
    {
        var pPr = Props(Xml, "pPr");
        if (keepTogether)
            Child(pPr, "keepLines");
        else
            pPr.Element(W + "keepLines")?.Remove();
        return this;
    }

    public void Remove(bool trackChanges) => Xml.Remove();

    private Paragraph Format(Action<XElement> apply)
    {
        foreach (var run in _lastRuns)
            apply(Props(run, "rPr"));
        return this;
    }
}
