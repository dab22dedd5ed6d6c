/*
 * Writes an objection report to a .docx file as a landscape document: a title page listing
 * highlighter colors, then one table that lays the report's columns side by side. Generate accepts
 * exactly one report and hands an ObjectionReport to GenerateObjectionReport, which builds the
 * cover, then the header row, then each element in order. For each element, GetCurrentRow picks
 * the starting row from the VerticalRange of earlier elements. The matching writer then fills
 * cells and returns the rows it used, and that range is stored back on the element.
 * AddFinishingTouches runs once every row exists: it draws borders, shades alternate designation
 * blocks and merges objection, response and ruling cells over each block. GetCell and GetRow grow
 * the table on demand, so writers can address any row or column without sizing the table first.
 */
using System.Data;
using System.Diagnostics.CodeAnalysis;
using System.Xml.Linq;
using Novacode;
using OblaRo.Collections;
using OblaRo.Drawing;
using OblaRo.IO;
using OblaRo.Logging;
using OblaRo.Models;
using OblaRo.Services;
using OblaRo.Threading;

namespace OblaRo.Reporting;

/// <summary>
/// Registered as the IMsWordReportingEngine service. All table work below is static and keyed on
/// table column indices, which differ from report column indices whenever a column spans two table
/// columns.
/// </summary>
[OblaRo.ServiceRegistration(serviceType: typeof(IMsWordReportingEngine))]
[SuppressMessage("Style", "IDE0060:Remove unused parameter", Justification = "<Pending>")]
public class DocXReportingEngine : ServiceBase, IMsWordReportingEngine
{
    /// <summary>
    /// The lazy context goes to the base class; GenerateObjectionReport reads FileManager through
    /// OblaRoContext.
    /// </summary>
    public DocXReportingEngine(Lazy<IOblaRoContext> oblaRoContext) : base(oblaRoContext)
    {
    }

    /// <summary>
    /// The returned task is already complete, because the document is written synchronously before
    /// Generate returns; its result is the path actually written.
    /// </summary>
    public Task<string> Generate(IReadOnlyArray<Report> reports, string outputPath,
        IExecutionStatus status)
    {
        // Exactly one report is accepted; zero reports, or more than one, fail the guard.
        Guard.IsCountBetween(1, 1, reports, nameof(reports));
        var report = reports[0];
        Guard.IsNotNull(report, nameof(report));

        // Only ObjectionReport is handled; any other report type throws
        // ArgumentOutOfRangeException naming that type.
        return report switch
        {
            ObjectionReport objectionReport => Task.FromResult(GenerateObjectionReport(objectionReport, outputPath, status)),
            _ => throw new ArgumentOutOfRangeException(nameof(reports), $"Report type '{report.GetType().Name}' is not supported"),
        };
    }

    /// <summary>
    /// Builds the whole document in one pass and returns the path the file manager chose, which may
    /// differ from outputPath. The steps must run in this order: cover and page break, then the
    /// table header, then elements top to bottom, then finishing touches, then Save while the
    /// stream is still open.
    /// </summary>
    protected string GenerateObjectionReport(ObjectionReport report, string outputPath, IExecutionStatus status)
    {
        // Trim drops the separating space when the script id or the name is empty.
        status.Message = $"{report.Script.Id} {report.Script.Name}".Trim();
        var actualPath = OblaRoContext.FileManager.GetFirstAvailableFilePath(outputPath);
        // FileMode.Create overwrites any file already at actualPath. Both the stream and the DocX
        // are disposed when the method returns, after Save has written to the stream.
        using var stream = File.Open(actualPath, FileMode.Create);
        using var doc = DocX.Create(stream);

        // Falls back from the cover page title to the report name and then to an empty string, so
        // title is never null for the footer or the title paragraph.
        var title = report.CoverPage?.Title ?? report.ReportName ?? string.Empty;

        // The first page then uses the first-page footer, which SetFooter fills without the title,
        // while footers.odd carries it.
        doc.DifferentFirstPage = true;

        doc.PageLayout.Orientation = Orientation.Landscape;
        doc.PageWidth = 792;
        doc.PageHeight = 612;

        // The footers are added before any body content is inserted.
        SetFooter(title, doc);

        // The title paragraph is size 32, centered, underlined in black, in a fixed RGB color.
        var iuPara = doc.InsertParagraph(title);
        iuPara.Color(68, 114, 196);
        iuPara.FontSize(32);
        iuPara.UnderlineColor(System.Drawing.Color.Black);
        iuPara.UnderlineStyle(UnderlineStyle.singleLine);
        iuPara.Alignment = Alignment.center;

        // One centered paragraph holds a "Colors" heading and then one line per highlighter.
        var colorsParagraph = doc.InsertParagraph();
        colorsParagraph.SpacingBefore(48);
        colorsParagraph.Alignment = Alignment.center;
        colorsParagraph.AppendLine("Colors").FontSize(16);

        foreach (var hltrSummary in report.Highlighters)
        {
            // Each highlighter color goes through ConstrainPerceivedBrightness with the report's
            // MaxPerceivedTextLightness before it is used as a text color. WriteDesignations
            // applies the same limit, so the names here match the colors in the table.
            var hltrColor = hltrSummary.Color
                .ConstrainPerceivedBrightness(report.MaxPerceivedTextLightness);
            colorsParagraph.AppendLine(hltrSummary.Name).Color(hltrColor.R, hltrColor.G, hltrColor.B);
        }

        // The page break starts the table on a new page after the cover.
        AddPageBreak(doc);

        // This is the total width SetColumnWidths shares out; the fixed 96-wide columns are taken
        // out of it first.
        var maxWidthInPixels = 876;
        var totalColumnSpan = 0;

        // Designations and counters columns count twice because each takes a page-line cell and a
        // text cell; for example, designations, objections and counters give 2 + 1 + 2 = 5 table
        // columns.
        foreach (var column in report.Columns)
        {
            totalColumnSpan += GetColumnSpan(column);
        }

        // The table starts with a single row; GetCell adds rows as elements write below it.
        var table = doc.InsertTable(1, totalColumnSpan);
        SetColumnWidths(table, maxWidthInPixels, report);
        // WriteHeader returns (0, 0), so body rows start at row 1.
        var headerVerticalRange = WriteHeader(table.Rows[0], table, report);

        // currentRow is the element's index in report.Elements, not a table row; GetCurrentRow
        // turns it into a table row.
        int currentRow = 0, startRow = headerVerticalRange.End + 1;

        foreach (var el in report.Elements)
        {
            // GetCurrentRow reads the VerticalRange of earlier elements, so each range must be
            // stored before the next element is placed.
            var row = GetCurrentRow(startRow, currentRow, report.Elements, report);
            // An element type with no writer keeps the previous element's range, so later elements
            // are placed as if it covered those rows.
            headerVerticalRange = el switch
            {
                ObjectionReportDesignations designations => WriteDesignations(table, designations, row, report),
                ObjectionReportDepositionHeader header => WriteDepositionHeader(table, header, row, report),
                ObjectionReportTranscriptText text => WriteTranscriptText(table, text, row, report),
                _ => headerVerticalRange,
            };
            // Stored ranges feed both GetCurrentRow and AddFinishingTouches, which shades and
            // merges each designation block over these rows.
            el.VerticalRange = headerVerticalRange;

            currentRow++;
        }

        // Finishing touches must come after every row exists, because borders and merges need the
        // final rows and the header merge changes the cell indices in row 0.
        AddFinishingTouches(table, report);

        doc.Save();

        return actualPath;
    }

    /// <summary>
    /// Writes one bold header cell per report column, at the first table column of its span. Every
    /// table column in the span gets a bottom border, and each span except the last gets a right
    /// border. Multi-column header cells are merged later in AddFinishingTouches, because merging
    /// here would shift the row 0 indices that this loop uses.
    /// </summary>
    protected static RangeI WriteHeader(Row headerRow, Table table, ObjectionReport report)
    {
        var columns = report.Columns;
        var col = 0;
        // Marks row 0 as the table's header row.
        headerRow.TableHeader = true;

        foreach (var column in columns)
        {
            var headerCell = GetCell(table, 0, col);
            var columnSpan = GetColumnSpan(column);
            // Alignment is set on the cell's first paragraph, which is where AppendText writes.
            headerCell.Paragraphs.First().Alignment = GetHeaderAlignment(column);

            AppendText(headerCell, column.Header, true);

            for (var i = col; i < col + columnSpan; i++)
            {
                var bottomColumn = GetCell(table, 0, i);
                bottomColumn.SetBorder(TableCellBorderType.Bottom, BorderThin);
                // The right border goes only on the last table column of a span and is skipped for
                // the last report column, so the table's outer edge gets none.
                if (i == col + columnSpan - 1 && column != columns.Last())
                {
                    bottomColumn.SetBorder(TableCellBorderType.Right, BorderThin);
                }
            }

            col += columnSpan;
        }

        // header and column names do not use a vertical range as they do not have a row in the report
        return new RangeI(0, 0);
    }

    /// <summary>
    /// Writes one designations element starting at row and returns the rows it covers. Outside
    /// Transcript arrangement a heading row comes first; each designation's lines then follow in
    /// its highlighter color. Objections go into the element's first row so the later merge spans
    /// the block. Example outside Transcript, starting at row 5: heading at 5, designations of 3
    /// and 2 lines fill rows 6 to 8 and 9 to 10, and the method returns (5, 10).
    /// </summary>
    protected static RangeI WriteDesignations(Table table, ObjectionReportDesignations el, int row,
        ObjectionReport report)
    {
        // This is the table index of the element's column; a designations column spans 2, so lines
        // go into this table column and the next.
        var elementColumn = GetTableColumnIndex(el.Column, report);
        var elementFinalColumn = GetColumnSpan(el.Column);

        // elementRange keeps the first row, because row moves as lines are written.
        var elementRange = row;
        var boldedFindingColumns = new List<int>();

        for (var i = 0; i < elementFinalColumn; i++)
        {
            boldedFindingColumns.Add(elementColumn + i);
        }

        // In Transcript the transcript lines themselves are bold and no page/line heading row
        // is written. Otherwise a heading row goes first and the lines under it stay plain.
        var findingsBolded = report.DesignationArrangement == DesignationArrangement.Transcript;

        if (!findingsBolded)
        {
            // The heading takes one row, so lines begin on the row after it.
            row = WriteDesignationHeader(table, el.Deposition, el.PageLineRange, elementColumn, row).End + 1;
        }

        foreach (var des in el.Designations)
        {
            var color = des.Highlighter.Color.ConstrainPerceivedBrightness(report.MaxPerceivedTextLightness);
            var desRange = WriteTranscriptText(table, des, elementColumn, row, 0, color, findingsBolded);

            // A designation with no lines returns an empty range and must not move the row, so row
            // stays one past the last written row.
            if (!desRange.IsEmpty)
            {
                row = desRange.End + 1;
            }
        }

        // Here row is one past the last written row; stepping back makes it the last row of the
        // block.
        row--;

        if (el.Objections.Count > 0)
        {
            // Objections go on the block's first row; AddFinishingTouches merges their column over
            // the block when the block is longer than one row.
            WriteObjections(table, el.Objections, elementRange, report);
        }

        return new RangeI(elementRange, row);
    }

    /// <summary>
    /// Writes objection texts into the given row, one cell per objections column. The objection's
    /// side picks a format and a color from the column. The range placeholder in the format is
    /// replaced with the objection's range, and the format is split at the objection placeholder.
    /// Only the first piece is written, in bold, followed by the objection text in plain weight.
    /// Because empty pieces are removed, a format that starts with the placeholder yields the text
    /// after it as that piece.
    /// </summary>
    private static void WriteObjections(Table t, List<ObjectionReportObjection> elements,
        int row, ObjectionReport report)
    {
        if (elements.Count == 0)
        {
            return;
        }

        var responses = new List<ObjectionReportResponse>();
        var rulings = new List<ObjectionReportRuling>();

        // Grouping by column puts all objections for one column into one cell, with entries
        // separated by Str.Nl2.
        foreach (var resGroup in elements.GroupBy(e => e.Column))
        {
            var column = resGroup.Key;
            var objCol = GetTableColumnIndex(column, report);

            Color color = default;

            var c = GetCell(t, row, objCol);
            var first = true;
            // Responses and rulings are gathered afresh for each objections group and written
            // after its objections, on the same row.
            responses.Clear();
            rulings.Clear();

            foreach (var el1 in resGroup)
            {
                // Any side other than Plaintiff uses the defendant format and color.
                var format = el1.Objection.Side == Party.Plaintiff
                    ? column.PlaintiffFormat
                    : column.DefendantFormat;
                color = el1.Objection.Side == Party.Plaintiff
                    ? column.PlaintiffColor
                    : column.DefendantColor;
                var splitFormat = format.Replace($"<{ObjectionReportFieldType.ObjectionToPgLnRange}>", el1.Objection.Range.ToString())
                    .Split(new[] { $"<{ObjectionReportFieldType.Objection}>" }, StringSplitOptions.RemoveEmptyEntries);

                if (!first)
                {
                    // Every entry after the first is separated from the one before it.
                    AppendText(c, Str.Nl2, false);
                }

                // FirstOrDefault is null only when the format splits into no non-empty pieces; in
                // that case no bold prefix is written.
                var initialText = splitFormat.FirstOrDefault();
                if (initialText != null)
                {
                    AppendText(c, initialText, true, color);
                }

                AppendText(c, el1.Objection.Text, false, color);

                responses.AddRange(el1.Responses);
                rulings.AddRange(el1.Rulings);

                first = false;
            }

            // Responses and rulings are regrouped by their own columns, so each lands in the cell
            // of the column it belongs to.
            WriteResponses(t, responses, row, report);
            WriteRulings(t, rulings, row, report);
        }
    }

    /// <summary>
    /// Writes responses into the given row the same way WriteObjections writes objections, using
    /// the response placeholders and each response's side, range and text.
    /// </summary>
    private static void WriteResponses(Table t, List<ObjectionReportResponse> elements,
        int row, ObjectionReport report)
    {
        if (elements.Count == 0)
        {
            return;
        }

        foreach (var resGroup in elements.GroupBy(e => e.Column))
        {
            var column = resGroup.Key;
            var respCol = GetTableColumnIndex(column, report);

            Color color = default;

            var c = GetCell(t, row, respCol);
            var first = true;

            foreach (var el1 in resGroup)
            {
                var format = el1.Response.Side == Party.Plaintiff
                    ? column.PlaintiffFormat
                    : column.DefendantFormat;
                color = el1.Response.Side == Party.Plaintiff
                    ? column.PlaintiffColor
                    : column.DefendantColor;
                var splitFormat = format.Replace($"<{ObjectionReportFieldType.ResponseToPgLnRange}>", el1.Response.Range.ToString())
                    .Split(new[] { $"<{ObjectionReportFieldType.Response}>" }, StringSplitOptions.RemoveEmptyEntries);

                if (!first)
                {
                    AppendText(c, Str.Nl2, false);
                }

                var initialText = splitFormat.FirstOrDefault();
                if (initialText != null)
                {
                    AppendText(c, initialText, true, color);
                }

                AppendText(c, el1.Response.Text, false, color);

                first = false;
            }
        }
    }

    /// <summary>
    /// Writes rulings into the given row the same way WriteObjections writes objections, using the
    /// ruling placeholders and each ruling's side, range and text.
    /// </summary>
    private static void WriteRulings(Table t, List<ObjectionReportRuling> elements,
        int row, ObjectionReport report)
    {
        if (elements.Count == 0)
        {
            return;
        }

        foreach (var resGroup in elements.GroupBy(e => e.Column))
        {
            var column = resGroup.Key;
            var rulingCol = GetTableColumnIndex(column, report);

            Color color = default;

            var c = GetCell(t, row, rulingCol);
            var first = true;

            foreach (var el1 in resGroup)
            {
                var format = el1.Ruling.Side == Party.Plaintiff
                    ? column.PlaintiffFormat
                    : column.DefendantFormat;
                color = el1.Ruling.Side == Party.Plaintiff
                    ? column.PlaintiffColor
                    : column.DefendantColor;
                var splitFormat = format.Replace($"<{ObjectionReportFieldType.RulingOnPgLnRange}>", el1.Ruling.Range.ToString())
                    .Split(new[] { $"<{ObjectionReportFieldType.Ruling}>" }, StringSplitOptions.RemoveEmptyEntries);

                if (!first)
                {
                    AppendText(c, Str.Nl2, false);
                }

                var initialText = splitFormat.FirstOrDefault();
                if (initialText != null)
                {
                    AppendText(c, initialText, true, color);
                }

                AppendText(c, el1.Ruling.Text, false, color);

                first = false;
            }
        }
    }

    /// <summary>
    /// Writes a deposition header as two bold, centered cells: the span from the first segment's
    /// first page-line to the last segment's last page-line, then the deposition id. Except at row
    /// 2, the text goes one row down and row itself is left blank. For example, row 7 writes at 8
    /// and returns (7, 8), while row 2 writes at 2 and returns (2, 2).
    /// </summary>
    private static RangeI WriteDepositionHeader(Table table, ObjectionReportDepositionHeader el, int row, ObjectionReport report)
    {
        var startRow = row;
        var endRow = row != 2 ? ++row : row;

        var reportColumnIndex = GetTableColumnIndex(el.Column, report);
        var depo = el.Deposition;

        var pageLnRangeCell = GetCell(table, row, reportColumnIndex);
        var depoNameCell = GetCell(table, row, reportColumnIndex + 1);

        // Segments must hold at least one entry; both index 0 and ^1 throw on an empty list.
        var firstPgLineNum = el.Segments[0].Limit.FirstPageLine;
        var lastPgLineNum = el.Segments[^1].Limit.LastPageLine;
        var pageLnRange = $"{firstPgLineNum} - {lastPgLineNum}";

        pageLnRangeCell.Paragraphs.First().Alignment = Alignment.center;
        AppendText(pageLnRangeCell, pageLnRange, true);

        var depoName = depo.Id;

        depoNameCell.Paragraphs.First().Alignment = Alignment.center;
        AppendText(depoNameCell, depoName, true);

        return new RangeI(startRow, endRow);
    }

    /// <summary>
    /// Writes the single heading row of a designations block: the page-line range in the first cell
    /// with no side margins, then the deposition id left-aligned in the next cell, both bold. It
    /// always returns (row, row).
    /// </summary>
    private static RangeI WriteDesignationHeader(Table table, Deposition depo, PageLineRange pgLnRange, int column,
        int row)
    {
        var pageLnRangeCell = GetCell(table, row, column);
        var depoNameCell = GetCell(table, row, column + 1);

        pageLnRangeCell.MarginLeft = 0;
        pageLnRangeCell.MarginRight = 0;

        pageLnRangeCell.Paragraphs.First().Alignment = Alignment.center;
        AppendText(pageLnRangeCell, $"{pgLnRange.Begin} - {pgLnRange.End}", true);

        depoNameCell.Paragraphs.First().Alignment = Alignment.left;
        AppendText(depoNameCell, depo.Id, true);

        return new RangeI(row, row);
    }

    /// <summary>
    /// Places transcript text at its column's table index with no padding, in black and plain
    /// weight.
    /// </summary>
    protected static RangeI WriteTranscriptText(Table table, ObjectionReportTranscriptText el, int row, ObjectionReport report)
    {
        var column = GetTableColumnIndex(el.Column, report);
        return WriteTranscriptText(table, el, column, row, 0);
    }

    /// <summary>
    /// Writes one row per line, with the page-line in column and the prefixed text in column + 1,
    /// and returns (first row, last row + padAfter). For example, three lines starting at row 4
    /// fill rows 4 to 6 and return (4, 6). With no lines nothing is written and RangeI.Empty comes
    /// back, which WriteDesignations checks with IsEmpty.
    /// </summary>
    private static RangeI WriteTranscriptText(Table table, ObjectionReportTranscriptText el, int column, int row, int padAfter,
        Color? color = null, bool bold = false)
    {
        if (el.Lines.Count == 0)
        {
            return RangeI.Empty;
        }

        var finishingRow = row;
        // Without a color the text is black.
        var appendColor = color ?? Colors.Black;

        foreach (var line in el.Lines)
        {
            var lineCell = GetCell(table, row, column);
            var textCell = GetCell(table, row, column + 1);
            // Nothing is written to this cell, but fetching it still adds a table column when
            // column + 2 is past the last one, because GetCell grows the table.
            var stenoNoteCell = GetCell(table, row, column + 2);

            var lineText = line.PageLine.ToString();

            lineCell.Paragraphs.First().Alignment = Alignment.center;
            AppendText(lineCell, lineText, bold, appendColor);

            var text = line.PrefixedText;
            textCell.Paragraphs.First().Alignment = Alignment.left;
            AppendText(textCell, text, bold, appendColor);

            row++;
        }

        return new RangeI(finishingRow, row - 1 + padAfter);
    }

    /// <summary>
    /// Runs after all content is in place. It draws right borders between report columns in the
    /// body rows, and frames and shades each designations block. It merges the objections,
    /// responses and rulings cells that belong to a block over the block's rows. Last, it merges
    /// the multi-column header cells in row 0.
    /// </summary>
    private static void AddFinishingTouches(Table table, ObjectionReport report)
    {
        var col = 0;
        var rows = table.Rows;

        // vertical lines
        foreach (var column in report.Columns.Take(report.Columns.Count - 1))
        {
            // The last report column is left out, so the table's outer right edge gets no border.
            // Rows start at 1 because WriteHeader has already bordered row 0.
            var columnSpan = GetColumnSpan(column);

            if (column != report.Columns.Last())
            {
                for (var i = 1; i < rows.Count; i++)
                {
                    // The border goes on the last table column of the span; for a designations
                    // column at 0, that is table column 1.
                    var c = GetCell(table, i, col + columnSpan - 1, rows);
                    c.SetBorder(TableCellBorderType.Right, BorderThin);
                }
            }

            col += columnSpan;
        }

        // Only designations elements are framed and merged; deposition headers and transcript text
        // are skipped.
        foreach (var el in report.Elements)
        {
            switch (el)
            {
                case ObjectionReportDepositionHeader:
                case ObjectionReportTranscriptText:
                    continue;
                case ObjectionReportDesignations designations:
                    {
                        // The range stored during generation gives the block's rows.
                        var elementRange = designations.VerticalRange;
                        var column = GetTableColumnIndex(designations.Column, report);
                        var finalColumn = GetColumnSpan(designations.Column);

                        for (var i = column; i < column + finalColumn; i++)
                        {
                            for (var j = elementRange.Begin; j <= elementRange.End; j++)
                            {
                                var cell = GetCell(table, j, i);
                                // Blocks with an even Index get a fixed fill color, which makes
                                // alternating bands; odd blocks keep the default fill.
                                if (designations.Index % 2 == 0)
                                {
                                    cell.FillColor = System.Drawing.Color.FromArgb(0xF9F9F9);
                                }

                                if (j == elementRange.Begin)
                                {
                                    cell.SetBorder(TableCellBorderType.Top, BorderThin);
                                }

                                if (j == elementRange.End)
                                {
                                    cell.SetBorder(TableCellBorderType.Bottom, BorderThin);
                                }
                            }
                        }

                        // A one-row block has nothing to merge, so merging is skipped for it.
                        if (elementRange.Length == 1)
                        {
                            continue;
                        }

                        // Linked columns refer to positions in report.Columns, not to table
                        // indices, so the lookup uses IndexOf.
                        var reportColumnIndex = report.Columns.IndexOf(el.Column);

                        var objectionCols = report.Columns.OfType<ObjectionsColumn>()
                            .Where(c => c.ObjectingToColumnIndex == reportColumnIndex)
                            .ToList();

                        foreach (var resCol in objectionCols)
                        {
                            var col2 = GetTableColumnIndex(resCol, report);

                            // Merging the column over the block makes the objections written into
                            // its first row span the whole block. The first and last cells then
                            // get the fill and the top and bottom borders.
                            table.MergeCellsInColumn(col2, elementRange.Begin, elementRange.End);

                            var c = GetCell(table, elementRange.Begin, col2);
                            if (designations.Index % 2 == 0)
                            {
                                c.FillColor = System.Drawing.Color.FromArgb(0xF9F9F9);
                            }

                            c.SetBorder(TableCellBorderType.Top, BorderThin);

                            c = GetCell(table, elementRange.End, col2);
                            c.SetBorder(TableCellBorderType.Bottom, BorderThin);
                        }

                        // Responses and rulings columns are linked to an objections column, not to
                        // the designations column, so they are found through each matching
                        // objections column.
                        foreach (var column1 in objectionCols)
                        {
                            reportColumnIndex = report.Columns.IndexOf(column1);
                            var responseColumns = report.Columns.OfType<ResponsesColumn>()
                                .Where(c => c.RespondingToColumnIndex == reportColumnIndex);

                            foreach (var respColumn in responseColumns)
                            {
                                var respCol = GetTableColumnIndex(respColumn, report);

                                table.MergeCellsInColumn(respCol, elementRange.Begin, elementRange.End);

                                var c = GetCell(table, elementRange.Begin, respCol);
                                if (designations.Index % 2 == 0)
                                {
                                    c.FillColor = System.Drawing.Color.FromArgb(0xF9F9F9);
                                }

                                c.SetBorder(TableCellBorderType.Top, BorderThin);

                                c = GetCell(table, elementRange.End, respCol);
                                c.SetBorder(TableCellBorderType.Bottom, BorderThin);
                            }

                            var rulingColumns = report.Columns.OfType<RulingsColumn>()
                                .Where(c => c.RulingOnColumnIndex == reportColumnIndex);

                            foreach (var rulingColumn in rulingColumns)
                            {
                                var rulingCol = GetTableColumnIndex(rulingColumn, report);

                                table.MergeCellsInColumn(rulingCol, elementRange.Begin, elementRange.End);

                                var c = GetCell(table, elementRange.Begin, rulingCol);
                                if (designations.Index % 2 == 0)
                                {
                                    c.FillColor = System.Drawing.Color.FromArgb(0xF9F9F9);
                                }

                                c.SetBorder(TableCellBorderType.Top, BorderThin);

                                c = GetCell(table, elementRange.End, rulingCol);
                                c.SetBorder(TableCellBorderType.Bottom, BorderThin);
                            }
                        }
                        break;
                    }
            }
        }

        // Header cells are merged last because each merge shrinks row 0, after which its cell
        // indices no longer match table columns.
        var row = table.Rows[0];
        col = 0;

        foreach (var column in report.Columns)
        {
            var cell = GetCell(table, 0, col, rows);
            var columnSpan = GetColumnSpan(column);
            var isLast = column == report.Columns.Last();

            // A multi-column span is merged into one cell. Only the first paragraph, where
            // WriteHeader wrote the header text, is kept, and the right border is set again unless
            // this is the last column.
            if (columnSpan > 1)
            {
                row.MergeCells(col, (col + columnSpan) - 1);
                cell = GetCell(table, 0, col, rows);
                while (cell.Paragraphs.Count > 1)
                {
                    cell.Paragraphs.Last().Remove(false);
                }

                if (!isLast)
                {
                    cell.SetBorder(TableCellBorderType.Right, BorderThin);
                }
            }

            // col advances by one, not by the span, because after a merge each earlier report
            // column occupies one cell of row 0. With spans 2, 1, 2, the merges hit cells 0 to 1
            // and then cells 2 to 3, which were table columns 3 to 4 before the first merge.
            col++;
        }
    }

    /// <summary>
    /// Returns the table column where a report column starts by adding the spans of the columns
    /// before it. For designations, objections and counters, the counters column starts at 2 + 1 =
    /// 3. A column that is not in the list gets the total span, one past the last table column.
    /// </summary>
    public static int GetTableColumnIndex(ObjectionReportColumn column, ObjectionReport report)
    {
        var totalColSpan = 0;

        foreach (var col in report.Columns)
        {
            if (col == column)
            {
                break;
            }

            totalColSpan += GetColumnSpan(col);
        }

        return totalColSpan;
    }

    /// <summary>
    /// Designations and counters columns take two table columns, a page-line cell and a text cell;
    /// every other column takes one. GetTableColumnIndex, SetColumnWidths, WriteHeader and
    /// AddFinishingTouches all rely on these spans.
    /// </summary>
    private static int GetColumnSpan(ObjectionReportColumn column)
    {
        return column switch
        {
            DesignationsColumn => 2,
            CountersColumn => 2,
            _ => 1,
        };
    }

    /// <summary>
    /// Every column type gets centered header text.
    /// </summary>
    private static Alignment GetHeaderAlignment(ObjectionReportColumn column)
    {
        return column switch
        {
            DesignationsColumn => Alignment.center,
            _ => Alignment.center,
        };
    }
 
    /// <summary>
    /// Splits maxWidth across the table columns. The first table column of each designations or
    /// counters column gets a fixed 96 and its text column a weight of 1.5; every other column gets
    /// a weight of 1. The fixed widths come off maxWidth and the rest is shared by weight. For
    /// designations, objections and responses at 876: 96 is fixed and 780 is left, and weights 1.5,
    /// 1 and 1 sum to 3.5, giving about 334.3, 222.9 and 222.9.
    /// </summary>
    private static void SetColumnWidths(Table table, float maxWidth, ObjectionReport report)
    {
        var columnWidths = new float[table.ColumnCount];
        var weights = new float[table.ColumnCount];

        int remainingCols = table.ColumnCount;
        float remainingWidth = maxWidth;

        foreach (var column in report.Columns)
        {
            var index = GetTableColumnIndex(column, report);
            if (column is DesignationsColumn or CountersColumn)
            {
                columnWidths[index] = 96;
                weights[index + 1] = 1.5f;
                remainingCols--;
                remainingWidth -= columnWidths[index];
            }
            else
            {
                weights[index] = 1;
            }
        }

        var weightSum = weights.Sum();

        for (var i = 0; i < columnWidths.Length; i++)
        {
            // A nonzero width marks a fixed column that is already set; the others get their share
            // by weight.
            if (columnWidths[i] != 0)
            {
                continue;
            }

            var w = weights[i];
            columnWidths[i] = w / weightSum * remainingWidth;
        }

        table.SetWidths(columnWidths);
        table.AutoFit = AutoFit.ColumnWidth;
    }

    /// <summary>
    /// Returns the row at rowIndex, appending rows until it exists. When a rows list is passed in,
    /// the lookup uses it instead of reading table.Rows again.
    /// </summary>
    private static Row GetRow(Table table, int rowIndex, List<Row>? rows = null)
    {
        while (table.RowCount <= rowIndex)
        {
            table.InsertRow();
        }

        rows ??= table.Rows;
        return rows[rowIndex];
    }

    /// <summary>
    /// Returns the cell at the given row and column, adding rows first and then columns as needed,
    /// so writers never have to check the table size.
    /// </summary>
    private static Cell GetCell(Table table, int rowIndex, int columnIndex, List<Row>? rows = null)
    {
        var row = GetRow(table, rowIndex, rows);

        while (table.ColumnCount <= columnIndex)
        {
            table.InsertColumn();
        }

        return row.Cells[columnIndex];
    }

    /// <summary>
    /// Appends text as a new run in the cell's first paragraph, so repeated calls on one cell build
    /// a single paragraph. Null or empty text adds nothing, not even formatting. Bold, size 10 and
    /// the optional color apply to the text just appended, and KeepLinesTogether keeps the
    /// paragraph's lines on one page.
    /// </summary>
    private static void AppendText(Cell cell, string text, bool bold, Color? color = null)
    {
        if (string.IsNullOrEmpty(text))
        {
            return;
        }

        // A cell with no paragraphs gets one before anything is written.
        if (cell.Paragraphs.Count == 0)
        {
            cell.InsertParagraph();
        }

        var para = cell.Paragraphs[0];
        para = para.Append(text);
        if (bold)
        {
            para = para.Bold();
        }

        para.FontSize(10);

        para.KeepLinesTogether(true);

        if (color != null)
        {
            para.Color(color.Value.R, color.Value.G, color.Value.B);
        }
    }

    /// <summary>
    /// Inserts an empty paragraph and puts a WordprocessingML page-break run at its start.
    /// </summary>
    private static void AddPageBreak(DocX doc)
    {
        var paragraph = doc.InsertParagraph();
        var pageBreakBlip = XElement.Parse(@"<w:r xmlns:w=""http://schemas.openxmlformats.org/wordprocessingml/2006/main"">
                <w:br w:type=""page""/>
              </w:r>");
        paragraph.Xml.AddFirst(pageBreakBlip);
    }

    /// <summary>
    /// Works out the first table row for element currentElementIndex. It reads VerticalRange from
    /// earlier elements, so those must already be written, which is why the generator assigns each
    /// range straight after writing. Stacked stacks elements sharing a column under one another.
    /// StackedOffset starts each element below the previous one, whatever its column.
    /// Transcript places transcript text right under the last element in its column.
    /// </summary>
    public static int GetCurrentRow(int startRow, int currentElementIndex, IReadOnlyList<ObjectionReportDeposition> elements, ObjectionReport report)
    {
        var el = elements[currentElementIndex];
        var col = el.Column;

        // In every arrangement the first element starts at startRow.
        switch (report.DesignationArrangement)
        {
            case DesignationArrangement.Stacked:
                if (currentElementIndex == 0)
                {
                    return startRow;
                }

                // Example: A in column X fills rows 1 to 4, and B in column Y fills rows 1 to 3; C
                // in column X starts at 5, ignoring B.
                for (var i = currentElementIndex - 1; i >= 0; i--)
                {
                    var element = elements[i];
                    if (element.Column == col)
                    {
                        return element.VerticalRange.End + 1;
                    }
                }

                return startRow;
            case DesignationArrangement.StackedOffset:
                if (currentElementIndex == 0)
                {
                    return startRow;
                }

                // With the same A and B, C starts at 4, just below B, whatever C's column.
                return elements[currentElementIndex - 1].VerticalRange.End + 1;
            case DesignationArrangement.Transcript:
                // Transcript text goes just below the nearest earlier element in its column, or at
                // startRow if there is none.
                if (currentElementIndex == 0 || el is ObjectionReportTranscriptText)
                {
                    for (var i = currentElementIndex - 1; i >= 0; i--)
                    {
                        var element = elements[i];
                        if (element.Column == col)
                        {
                            return element.VerticalRange.End + 1;
                        }
                    }

                    return startRow;
                }

                // For other elements in Transcript, the walk goes back through earlier
                // elements of the same column. It stops at the nearest ObjectionReportDesignation
                // and takes the lower of that position and the first row found below a later
                // element, so the element never lands above the nearest same-column element. If no
                // such element exists, it falls back to startRow.
                var row = -1;

                // Example in one column: an ObjectionReportDesignation ends at row 10, then text
                // ends at row 14. The next element takes 15 from the text, then meets the
                // designation's 11, and returns 15.
                for (var i = currentElementIndex - 1; i >= 0; i--)
                {
                    var element = elements[i];

                    if (element.Column != col)
                    {
                        continue;
                    }

                    if (element is ObjectionReportDesignation)
                    {
                        return Math.Max(row, element.VerticalRange.End + 1);
                    }

                    if (row == -1)
                    {
                        row = element.VerticalRange.End + 1;
                    }
                }

                // With no earlier element in the same column, row stays -1 and startRow wins.
                return Math.Max(row, startRow);
            default:
                // Any arrangement other than the three handled above throws.
                throw new ArgumentException($"Unknown designation arrangement: '{report.DesignationArrangement}'");
        }
    }

    /// <summary>
    /// Adds footers and puts a two-cell table at the start of each: text on the left and a
    /// right-aligned PAGE field on the right. The odd footer's text cell gets the title. The
    /// first-page footer gets no title, and together with DifferentFirstPage this keeps the title
    /// off the cover page.
    /// </summary>
    private static void SetFooter(string text, DocX doc)
    {
        doc.AddFooters();
        var footers = doc.Footers;
        var nsMain = (XNamespace)"http://schemas.openxmlformats.org/wordprocessingml/2006/main";

        var element = XElement.Parse(@"
                <w:tbl xmlns:w=""http://schemas.openxmlformats.org/wordprocessingml/2006/main"" 
                xmlns:mc=""http://schemas.openxmlformats.org/markup-compatibility/2006"" 
                xmlns:w14=""http://schemas.microsoft.com/office/word/2010/wordml""
                mc:Ignorable=""w14"">

                <w:tblPr>
                    <w:tblW w:w=""0"" w:type=""auto""/>
                    <w:tblLook w:val=""04A0"" w:firstRow=""1"" w:lastRow=""0"" w:firstColumn=""1"" w:lastColumn=""0"" w:noHBand=""0"" w:noVBand=""1""/>
                </w:tblPr>
                <w:tblGrid>
                    <w:gridCol w:w=""6766""/>
                    <w:gridCol w:w=""6410""/>
                </w:tblGrid>
                <w:tr w:rsidR=""006E5DE3"" w14:paraId=""43BDF4F3"" w14:textId=""43868C30"" w:rsidTr=""006E5DE3"">
                    <w:tc>
                        <w:tcPr>
                            <w:tcW w:w=""6766"" w:type=""dxa""/>
                        </w:tcPr>
                        <w:p w14:paraId=""79CCE018"" w14:textId=""77777777"" w:rsidR=""006E5DE3"" w:rsidRDefault=""00000000"" w:rsidP=""009A678B"">
                            <w:r w:rsidRPr=""006E5DE3"">
                                <w:t></w:t>
                            </w:r>
                        </w:p>
                    </w:tc>
                    <w:tc>
                        <w:tcPr>
                            <w:tcW w:w=""6410"" w:type=""dxa""/>
                        </w:tcPr>
                        <w:sdt>
                            <w:sdtPr>
                                <w:id w:val=""157571950""/>
                                    <w:docPartObj>
                                    <w:docPartGallery w:val=""Page Numbers (Top of Page)""/>
                                    <w:docPartUnique/>
                                </w:docPartObj>
                            </w:sdtPr>
                            <w:sdtContent>
                                <w:p w14:paraId=""1BBCD4EC"" w14:textId=""706890AB"" w:rsidR=""006E5DE3"" w:rsidRPr=""006E5DE3"" w:rsidRDefault=""00000000"" w:rsidP=""006E5DE3"">
                                    <w:pPr>
                                        <w:jc w:val=""right""/>
                                    </w:pPr>
                                    <w:r>
                                        <w:fldChar w:fldCharType=""begin""/>
                                    </w:r>
                                    <w:r>
                                        <w:instrText>PAGE</w:instrText>
                                    </w:r>
                                    <w:r>
                                        <w:fldChar w:fldCharType=""separate""/>
                                    </w:r>
                                    <w:r>
                                        <w:t>3</w:t>
                                    </w:r>
                                    <w:r>
                                        <w:rPr>
                                            <w:noProof/>
                                        </w:rPr>
                                        <w:fldChar w:fldCharType=""end""/>
                                    </w:r>
                                </w:p>
                            </w:sdtContent>
                        </w:sdt>
                    </w:tc>
                </w:tr>
            </w:tbl>");

        // The first w:t in document order belongs to the left cell and comes ahead of the page
        // field's, so the title goes there.
        element.Descendants(nsMain + "t").First().Value = text;
        footers.odd.Xml.AddFirst(element);

        // The same table is built again, with no title text, for the first-page footer.
        element = XElement.Parse(@"
            <w:tbl xmlns:w=""http://schemas.openxmlformats.org/wordprocessingml/2006/main"" 
                xmlns:mc=""http://schemas.openxmlformats.org/markup-compatibility/2006"" 
                xmlns:w14=""http://schemas.microsoft.com/office/word/2010/wordml""
                mc:Ignorable=""w14"">

                <w:tblPr>
                    <w:tblW w:w=""0"" w:type=""auto""/>
                    <w:tblLook w:val=""04A0"" w:firstRow=""1"" w:lastRow=""0"" w:firstColumn=""1"" w:lastColumn=""0"" w:noHBand=""0"" w:noVBand=""1""/>
                </w:tblPr>
                <w:tblGrid>
                    <w:gridCol w:w=""6766""/>
                    <w:gridCol w:w=""6410""/>
                </w:tblGrid>
                <w:tr w:rsidR=""006E5DE3"" w14:paraId=""43BDF4F3"" w14:textId=""43868C30"" w:rsidTr=""006E5DE3"">
                    <w:tc>
                        <w:tcPr>
                            <w:tcW w:w=""6766"" w:type=""dxa""/>
                        </w:tcPr>
                        <w:p w14:paraId=""79CCE018"" w14:textId=""77777777"" w:rsidR=""006E5DE3"" w:rsidRDefault=""00000000"" w:rsidP=""009A678B"">
                            <w:r w:rsidRPr=""006E5DE3"">
                                <w:t>" + string.Empty + @"</w:t>
                            </w:r>
                        </w:p>
                    </w:tc>
                    <w:tc>
                        <w:tcPr>
                            <w:tcW w:w=""6410"" w:type=""dxa""/>
                        </w:tcPr>
                        <w:sdt>
                            <w:sdtPr>
                                <w:id w:val=""157571950""/>
                                <w:docPartObj>
                                    <w:docPartGallery w:val=""Page Numbers (Top of Page)""/>
                                    <w:docPartUnique/>
                                </w:docPartObj>
                            </w:sdtPr>
                            <w:sdtContent>
                                <w:p w14:paraId=""1BBCD4EC"" w14:textId=""706890AB"" w:rsidR=""006E5DE3"" w:rsidRPr=""006E5DE3"" w:rsidRDefault=""00000000"" w:rsidP=""006E5DE3"">
                                    <w:pPr>
                                        <w:jc w:val=""right""/>
                                    </w:pPr>
                                    <w:r>
                                        <w:fldChar w:fldCharType=""begin""/>
                                    </w:r>
                                    <w:r>
                                        <w:instrText>PAGE</w:instrText>
                                    </w:r>
                                    <w:r>
                                        <w:fldChar w:fldCharType=""separate""/>
                                    </w:r>
                                    <w:r>
                                        <w:t>3</w:t>
                                    </w:r>
                                    <w:r>
                                        <w:rPr>
                                            <w:noProof/>
                                        </w:rPr>
                                        <w:fldChar w:fldCharType=""end""/>
                                    </w:r>
                                </w:p>
                            </w:sdtContent>
                        </w:sdt>
                    </w:tc>
                </w:tr>
            </w:tbl>");

        // Only the first-page footer gets this table.
        footers.first.Xml.AddFirst(element);
    }

    /// <summary>
    /// File extension of the documents this engine writes.
    /// </summary>
    public string OutputFileExtension => ".docx";

    /// <summary>
    /// Single-line border shared by every border set in the table.
    /// </summary>
    private static Border BorderThin { get; } = new()
    {
        Tcbs = BorderStyle.Tcbs_single,
    };
}
