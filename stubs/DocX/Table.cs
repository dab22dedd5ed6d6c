// Stand-in for DocX (not served here): a table (w:tbl); rows and columns grow on request.
using System.Xml.Linq;
using static Novacode.WordXml;

namespace Novacode;

public class Table
{
    internal Table(XElement xml) => Xml = xml;

    public XElement Xml { get; }

    /// <summary>A new list each time: it doesn't follow later inserts.</summary>
    public List<Row> Rows => Xml.Elements(W + "tr").Select(r => new Row(r)).ToList();

    public int RowCount => Xml.Elements(W + "tr").Count();

    public int ColumnCount => Grid.Count;

    public AutoFit AutoFit
    {
        // ColumnWidth: a fixed layout, so Word keeps the widths given.
        set => Set(Props(Xml, "tblPr"), "tblLayout", ("type", "fixed"));
    }

    private List<XElement> Grid => Xml.Element(W + "tblGrid")!.Elements(W + "gridCol").ToList();

    internal static Table Create(int rowCount, int columnCount, int widthTwips)
    {
        int columnWidth = widthTwips / columnCount;
        var table = new Table(new XElement(W + "tbl",
            new XElement(W + "tblPr", new XElement(W + "tblW", new XAttribute(W + "w", 0), new XAttribute(W + "type", "auto"))),
            new XElement(W + "tblGrid", Enumerable.Range(0, columnCount).Select(_ => new XElement(W + "gridCol", new XAttribute(W + "w", columnWidth))))));
        for (int i = 0; i < rowCount; i++)
            table.InsertRow();
        return table;
    }

    public void InsertRow() =>
        Xml.Add(new XElement(W + "tr", Grid.Select(col => NewCell((int)col.Attribute(W + "w")!))));

    public void InsertColumn()
    {
        var grid = Grid;
        int width = grid.Count > 0 ? (int)grid[^1].Attribute(W + "w")! : 1440;
        Xml.Element(W + "tblGrid")!.Add(new XElement(W + "gridCol", new XAttribute(W + "w", width)));
        foreach (var row in Xml.Elements(W + "tr"))
            row.Add(NewCell(width));
    }

    /// <summary>Sets the column widths, given in pixels (1/96 inch).</summary>
    public void SetWidths(float[] widths)
    {
        // A pixel is 15 twips (1/1440 inch).
        var twips = widths.Select(w => (int)Math.Round(w * 15)).ToArray();
        var grid = Grid;
        for (int i = 0; i < grid.Count && i < twips.Length; i++)
            grid[i].SetAttributeValue(W + "w", twips[i]);
        foreach (var row in Xml.Elements(W + "tr"))
        {
            var cells = row.Elements(W + "tc").ToList();
            for (int i = 0; i < cells.Count && i < twips.Length; i++)
                Set(Props(cells[i], "tcPr"), "tcW", ("w", twips[i]), ("type", "dxa"));
        }
        Set(Props(Xml, "tblPr"), "tblW", ("w", twips.Sum()), ("type", "dxa"));
    }

    /// <summary>
    /// Merges the cells of one column from startRow to endRow (inclusive) vertically. The text of
    /// the lower cells moves into the first one.
    /// </summary>
    public void MergeCellsInColumn(int columnIndex, int startRow, int endRow)
    {
        var rows = Xml.Elements(W + "tr").ToList();
        var first = rows[startRow].Elements(W + "tc").ElementAt(columnIndex);
        Set(Props(first, "tcPr"), "vMerge", ("val", "restart"));
        for (int i = startRow + 1; i <= endRow; i++)
        {
            var cell = rows[i].Elements(W + "tc").ElementAt(columnIndex);
            Child(Props(cell, "tcPr"), "vMerge");
            var filled = cell.Elements(W + "p").Where(p => p.Descendants(W + "t").Any()).ToList();
            filled.Remove();
            first.Add(filled);
            if (!cell.Elements(W + "p").Any())
                cell.Add(NewParagraph());
        }
    }
}
