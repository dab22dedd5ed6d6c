using System;
using System.Collections.Generic;
using System.Linq;
using OblaRo.Collections;
using OblaRo.Drawing;
using OblaRo.Media;
using OblaRo.Models;
using OblaRo.Settings;
using QuestPDF.Fluent;
using QuestPDF.Infrastructure;
using SkiaSharp;

namespace OblaRo.Reporting;

/// <summary>
/// The PDF layout of the reports <see cref="Services.QuestPdfReportingEngine"/> writes. An
/// objection report gets a cover page with its title and highlighter colours, then its table on
/// landscape Letter pages: the column headers repeated at the top of each page, and the rows its
/// elements fill, placed as the Word and Excel reports place them. Designation and transcript
/// reports get the cover when they have one, then their lines a row each on the same pages.
/// </summary>
public sealed class ReportDocument : IDocument
{
    private const float PageWidth = 792;
    private const float PageHeight = 612;
    private const float Margin = 36;
    private const float FooterHeight = 16;
    private const float FontSize = 8;
    private const float Padding = 3;

    /// <summary>The page/line cell of a designations or counters column.</summary>
    private const float PageLineWidth = 54;

    private static readonly Color TitleColor = new(255, 68, 114, 196);
    private static readonly SKColor ShadeColor = new(0xF9, 0xF9, 0xF9);

    private readonly IReadOnlyArray<Report> _reports;

    public ReportDocument(IReadOnlyArray<Report> reports)
    {
        _reports = reports;
    }

    public void Compose(IDocumentContainer container)
    {
        foreach (var report in _reports)
        {
            switch (report)
            {
                case ObjectionReport objectionReport:
                    ComposeObjectionReport(container, objectionReport);
                    break;
                case DesignationReport designationReport:
                    ComposeDesignationReport(container, designationReport);
                    break;
                case TranscriptReport transcriptReport:
                    ComposeTranscriptReport(container, transcriptReport);
                    break;
                default:
                    throw new ArgumentOutOfRangeException(nameof(report), $"Report type '{report.GetType().Name}' is not supported");
            }
        }
    }

    private static void ComposeObjectionReport(IDocumentContainer container, ObjectionReport report)
    {
        var title = report.CoverPage?.Title ?? report.ReportName ?? string.Empty;
        container.Page(page =>
        {
            page.Size(PageWidth, PageHeight);
            page.Content().Canvas((canvas, size) => DrawCover(canvas, size, report, report.Highlighters, title));
        });

        var table = new Table(report);
        table.Fill();
        using var fonts = new Fonts(FontSize);
        var pages = table.Paginate(fonts, PageHeight - 2 * Margin - FooterHeight);
        for (var i = 0; i < pages.Count; i++)
        {
            var rows = pages[i];
            var number = i + 2;
            container.Page(page =>
            {
                page.Size(PageWidth, PageHeight);
                page.Content().Canvas((canvas, size) =>
                {
                    using var pageFonts = new Fonts(FontSize);
                    table.DrawPage(canvas, pageFonts, rows);
                    DrawFooter(canvas, pageFonts, title, number);
                });
            });
        }
    }

    /// <summary>
    /// A designation list's report: its depositions, then each designation's heading (range, ID,
    /// deposition, length) and lines in its highlighter's colour, each with the media linked to
    /// it; then the colour key and the linked media.
    /// </summary>
    private static void ComposeDesignationReport(IDocumentContainer container, DesignationReport report)
    {
        var rows = report.Depositions.Select(d => new TextRow(d.PageLineRange.ToString(), $"{d.Name} {d.Date:yyyy-MM-dd}".Trim(), Colors.Black, true)).ToList();
        foreach (var scene in report.Scenes)
        {
            rows.Add(new TextRow($"{scene.PageLineRange.Begin} - {scene.PageLineRange.End}", $"{scene.SceneId}   {scene.DepositionId}   {scene.Duration:hh\\:mm\\:ss}", Colors.Black, true));
            if (report.ShowOnlyPageLines)
                continue;
            var color = scene.Highlighter?.Color.ConstrainPerceivedBrightness(report.MaxPerceivedTextLightness) ?? Colors.Black;
            foreach (var line in scene.Lines)
            {
                var links = line.LinkedMedia.Count == 0 ? string.Empty : " [" + string.Join(", ", line.LinkedMedia.Select(l => l.IsClear ? "Clear" : l.MediaId.ToString())) + "]";
                rows.Add(new TextRow(line.Line.PageLine.ToString(), line.Line.PrefixedText + links, color));
            }
        }

        if (report.PrintColorKey)
            AddColorKey(rows, report.Highlighters, report.MaxPerceivedTextLightness);
        if (report.LinkedMedia.Count > 0)
            rows.Add(new TextRow(string.Empty, "Linked media", Colors.Black, true));
        rows.AddRange(report.LinkedMedia.Select(m => new TextRow(m.Barcode.ToString(), m.Name ?? string.Empty, Colors.Black)));
        ComposeRows(container, report, report.PageHeader, rows);
    }

    /// <summary>
    /// A transcript report: each deposition's heading, then its lines, designated ones in their
    /// primary highlighter's colour or, highlighted, on a light shade of it. The standard report
    /// starts each transcript page on a new page; the condensed ones run on.
    /// </summary>
    private static void ComposeTranscriptReport(IDocumentContainer container, TranscriptReport report)
    {
        var rows = new List<TextRow>();
        foreach (var deposition in report.Depositions)
        {
            rows.Add(new TextRow(deposition.PageLineRange.ToString(), $"{deposition.Name} {deposition.Date:yyyy-MM-dd}".Trim(), Colors.Black, true, NewPage: rows.Count > 0));
            for (var i = 0; i < deposition.Lines.Count; i++)
            {
                var line = deposition.Lines[i];
                var highlighter = line.PrimaryHighlighter;
                var color = highlighter is null || report.HighlightDesignationText ? Colors.Black : highlighter.Color.ConstrainPerceivedBrightness(report.MaxPerceivedTextLightness);
                Color? shade = highlighter is not null && report.HighlightDesignationText
                    ? new Color((byte)(255 * (1 - report.MinHighlightLightness)), highlighter.Color.R, highlighter.Color.G, highlighter.Color.B) : null;
                var newPage = report.ReportType == TranscriptReportType.Standard && i > 0 && deposition.Lines[i - 1].Line.Page != line.Line.Page;
                rows.Add(new TextRow(line.Line.PageLine.ToString(), line.Line.PrefixedText, color, Shade: shade, NewPage: newPage));
            }
        }

        if (report.PrintColorKey)
            AddColorKey(rows, report.Highlighters, report.MaxPerceivedTextLightness);
        ComposeRows(container, report, null, rows);
    }

    private static void AddColorKey(List<TextRow> rows, List<ReportHighlighterSummary> highlighters, float maxLightness)
    {
        rows.Add(new TextRow(string.Empty, "Colors", Colors.Black, true));
        rows.AddRange(highlighters.Select(h => new TextRow($"{h.Duration:hh\\:mm\\:ss}", h.Name, h.Color.ConstrainPerceivedBrightness(maxLightness), true)));
    }

    /// <summary>The cover when the report has one, then the rows on as many pages as they fill, under the page header if any.</summary>
    private static void ComposeRows(IDocumentContainer container, Report report, string header, List<TextRow> rows)
    {
        var title = report.CoverPage?.Title ?? report.ReportName ?? string.Empty;
        if (report.CoverPage != null)
        {
            container.Page(page =>
            {
                page.Size(PageWidth, PageHeight);
                page.Content().Canvas((canvas, size) => DrawCover(canvas, size, report, new List<ReportHighlighterSummary>(), title));
            });
        }

        using var fonts = new Fonts(FontSize);
        var perPage = (int)((PageHeight - 2 * Margin - FooterHeight) / fonts.LineHeight) - (header is null ? 0 : 2);
        var pages = new List<List<TextRow>> { new() };
        foreach (var row in rows)
        {
            if (pages[^1].Count == perPage || (row.NewPage && pages[^1].Count > 0))
                pages.Add(new());
            pages[^1].Add(row);
        }

        var first = report.CoverPage is null ? 1 : 2;
        for (var i = 0; i < pages.Count; i++)
        {
            var pageRows = pages[i];
            var number = first + i;
            container.Page(page =>
            {
                page.Size(PageWidth, PageHeight);
                page.Content().Canvas((canvas, size) =>
                {
                    using var pageFonts = new Fonts(FontSize);
                    DrawRows(canvas, pageFonts, header, pageRows);
                    DrawFooter(canvas, pageFonts, title, number);
                });
            });
        }
    }

    private static void DrawRows(SKCanvas canvas, Fonts fonts, string header, List<TextRow> rows)
    {
        using var paint = new SKPaint { IsAntialias = true, Color = SKColors.Black };
        var ascent = fonts.Regular.Metrics.Ascent;
        var y = Margin - ascent;
        if (header is not null)
        {
            canvas.DrawText(header, Margin, y, SKTextAlign.Left, fonts.Bold, paint);
            y += 2 * fonts.LineHeight;
        }

        // Headings' ranges need about twice a page/line cell.
        var textLeft = Margin + 2 * PageLineWidth;
        foreach (var row in rows)
        {
            if (row.Shade is { } shade)
            {
                paint.Color = shade.ToSKColor();
                canvas.DrawRect(textLeft, y + ascent, PageWidth - Margin - textLeft, fonts.LineHeight, paint);
            }

            var font = row.Bold ? fonts.Bold : fonts.Regular;
            paint.Color = row.Color.ToSKColor();
            canvas.DrawText(row.PageLine, Margin, y, SKTextAlign.Left, font, paint);
            canvas.DrawText(row.Text ?? string.Empty, textLeft, y, SKTextAlign.Left, font, paint);
            y += fonts.LineHeight;
        }
    }

    private static void DrawCover(SKCanvas canvas, SKSize size, Report report, List<ReportHighlighterSummary> highlighters, string title)
    {
        using var titleFonts = new Fonts(28);
        using var headingFonts = new Fonts(16);
        using var keyFonts = new Fonts(12);
        using var paint = new SKPaint { IsAntialias = true };

        var y = size.Height / 4;
        paint.Color = TitleColor.ToSKColor();
        DrawCentered(canvas, title, titleFonts.Regular, paint, size.Width, y);
        paint.Color = SKColors.Black;
        foreach (var line in new[] { report.CoverPage?.Subtitle, report.CoverPage?.Date }.Where(l => !string.IsNullOrEmpty(l)))
        {
            y += 24;
            DrawCentered(canvas, line, headingFonts.Regular, paint, size.Width, y);
        }

        if (highlighters.Count == 0)
            return;
        y += 48;
        DrawCentered(canvas, "Colors", headingFonts.Regular, paint, size.Width, y);

        // Legend colours are capped like the transcript text, so each name matches how its
        // designations look in the table.
        var key = new HighlighterColorKeyInfo(highlighters.AsReadOnlyArray(), 12f);
        foreach (var item in key.Highlighters)
        {
            y += key.RowHeight;
            paint.Color = item.Color.ConstrainPerceivedBrightness(report.MaxPerceivedTextLightness).ToSKColor();
            canvas.DrawText(item.Name, (size.Width - item.Width) / 2, y, SKTextAlign.Left, keyFonts.Bold, paint);
        }
    }

    private static void DrawFooter(SKCanvas canvas, Fonts fonts, string title, int number)
    {
        using var paint = new SKPaint { IsAntialias = true, Color = SKColors.Black };
        var y = PageHeight - Margin;
        canvas.DrawText(title, Margin, y, SKTextAlign.Left, fonts.Regular, paint);
        canvas.DrawText(number.ToString(), PageWidth - Margin, y, SKTextAlign.Right, fonts.Regular, paint);
    }

    private static void DrawCentered(SKCanvas canvas, string text, SKFont font, SKPaint paint, float width, float y)
        => canvas.DrawText(text, width / 2, y, SKTextAlign.Center, font, paint);

    /// <summary>A line of a designation or transcript report: its page/line, text, colour, weight, shade, and whether it starts a page.</summary>
    private sealed record TextRow(string PageLine, string Text, Color Color, bool Bold = false, Color? Shade = null, bool NewPage = false);

    /// <summary>A piece of cell text with its weight and colour.</summary>
    private sealed record Run(string Text, bool Bold, Color Color);

    /// <summary>Cell text; Center puts each line in the middle of the cell.</summary>
    private sealed class Cell
    {
        public List<Run> Runs { get; } = new();

        public bool Center { get; set; }
    }

    /// <summary>A cell running down several rows, the way objections fill their block.</summary>
    private sealed record Merged(int Column, RangeI Rows, Cell Cell);

    /// <summary>A designations block: its rows are shaded on every other block and framed.</summary>
    private sealed record Block(RangeI Rows, int Column, int Span, bool Shaded);

    /// <summary>The report's grid of cells, filled element by element, then cut into pages.</summary>
    private sealed class Table
    {
        private readonly ObjectionReport _report;
        private readonly Dictionary<(int Row, int Column), Cell> _cells = new();
        private readonly List<Merged> _merged = new();
        private readonly List<Block> _blocks = new();
        private readonly float[] _widths;
        private float[] _heights;
        private int _rowCount;

        public Table(ObjectionReport report)
        {
            _report = report;
            _widths = ColumnWidths(report, PageWidth - 2 * Margin);
        }

        private bool TranscriptArrangement => _report.DesignationArrangement == DesignationArrangement.Transcript;

        /// <summary>Places every element at the row its arrangement gives and records its rows.</summary>
        public void Fill()
        {
            var elements = _report.Elements;
            for (var i = 0; i < elements.Count; i++)
            {
                var row = GetCurrentRow(i);
                var el = elements[i];
                var range = el switch
                {
                    ObjectionReportDesignations designations => WriteDesignations(designations, row),
                    ObjectionReportDepositionHeader header => WriteDepositionHeader(header, row),
                    ObjectionReportTranscriptText text => WriteTranscriptText(text, ColumnIndex(text.Column), row, null, false),
                    _ => el.VerticalRange,
                };
                el.VerticalRange = range;
            }
        }

        /// <summary>
        /// Stacked places an element under the last one of its column; StackedOffset under the
        /// element before it, whatever its column; Transcript puts transcript text under the last
        /// element of its column and anything else no higher than the nearest designation there.
        /// </summary>
        private int GetCurrentRow(int index)
        {
            var elements = _report.Elements;
            var el = elements[index];
            switch (_report.DesignationArrangement)
            {
                case DesignationArrangement.StackedOffset:
                    return index == 0 ? 0 : elements[index - 1].VerticalRange.End + 1;
                case DesignationArrangement.Transcript when el is not ObjectionReportTranscriptText && index > 0:
                    var row = -1;
                    for (var i = index - 1; i >= 0; i--)
                    {
                        if (elements[i].Column != el.Column)
                            continue;
                        if (elements[i] is ObjectionReportDesignation)
                            return Math.Max(row, elements[i].VerticalRange.End + 1);
                        if (row == -1)
                            row = elements[i].VerticalRange.End + 1;
                    }

                    return Math.Max(row, 0);
                default:
                    for (var i = index - 1; i >= 0; i--)
                    {
                        if (elements[i].Column == el.Column)
                            return elements[i].VerticalRange.End + 1;
                    }

                    return 0;
            }
        }

        /// <summary>A blank row goes above every deposition heading but one on the first row.</summary>
        private RangeI WriteDepositionHeader(ObjectionReportDepositionHeader el, int row)
        {
            var start = row;
            if (row != 0)
                row++;

            var column = ColumnIndex(el.Column);
            var segments = el.Segments;
            if (segments is { Count: > 0 })
                Add(row, column, $"{segments[0].Limit.FirstPageLine} - {segments[^1].Limit.LastPageLine}", true, Colors.Black, center: true);
            Add(row, column + 1, el.Deposition.Id, true, Colors.Black, center: true);
            return new RangeI(start, row);
        }

        /// <summary>
        /// A heading row (page/line range and deposition) unless the arrangement is Transcript,
        /// where the lines themselves are bold; then each designation's lines in its highlighter's
        /// colour. The objections, responses and rulings fill their columns down the block.
        /// </summary>
        private RangeI WriteDesignations(ObjectionReportDesignations el, int row)
        {
            var column = ColumnIndex(el.Column);
            var start = row;
            var bold = TranscriptArrangement;
            if (!bold)
            {
                Add(row, column, $"{el.PageLineRange.Begin} - {el.PageLineRange.End}", true, Colors.Black, center: true);
                Add(row, column + 1, el.Deposition.Id, true, Colors.Black);
                row++;
            }

            foreach (var des in el.Designations)
            {
                var color = des.Highlighter.Color.ConstrainPerceivedBrightness(_report.MaxPerceivedTextLightness);
                var range = WriteTranscriptText(des, column, row, color, bold);
                if (!range.IsEmpty)
                    row = range.End + 1;
            }

            var block = new RangeI(start, Math.Max(start, row - 1));
            _blocks.Add(new Block(block, column, ColumnSpan(el.Column), el.Index % 2 == 0));
            WriteObjections(el.Objections, block);
            return block;
        }

        private RangeI WriteTranscriptText(ObjectionReportTranscriptText el, int column, int row, Color? color, bool bold)
        {
            if (el.Lines.Count == 0)
                return RangeI.Empty;

            var start = row;
            foreach (var line in el.Lines)
            {
                Add(row, column, line.PageLine.ToString(), bold, color ?? Colors.Black, center: true);
                Add(row, column + 1, line.PrefixedText, bold, color ?? Colors.Black);
                row++;
            }

            return new RangeI(start, row - 1);
        }

        /// <summary>
        /// One cell per objections column, its entries a blank line apart; the responses and
        /// rulings to them go into their own columns over the same rows.
        /// </summary>
        private void WriteObjections(List<ObjectionReportObjection> objections, RangeI block)
        {
            foreach (var group in objections.GroupBy(o => o.Column))
            {
                WriteRemarks(group.Key, group.Select(o => o.Objection), ObjectionReportFieldType.ObjectionToPgLnRange, ObjectionReportFieldType.Objection, block);
                foreach (var responses in group.SelectMany(o => o.Responses).GroupBy(r => r.Column))
                    WriteRemarks(responses.Key, responses.Select(r => r.Response), ObjectionReportFieldType.ResponseToPgLnRange, ObjectionReportFieldType.Response, block);
                foreach (var rulings in group.SelectMany(o => o.Rulings).GroupBy(r => r.Column))
                    WriteRemarks(rulings.Key, rulings.Select(r => r.Ruling), ObjectionReportFieldType.RulingOnPgLnRange, ObjectionReportFieldType.Ruling, block);
            }
        }

        /// <summary>
        /// Each remark in its side's format and colour: the range placeholder takes the remark's
        /// range, the part before the text placeholder is bold, and the remark's text follows.
        /// </summary>
        private void WriteRemarks(ObjectionsColumnBase column, IEnumerable<Remark> remarks, ObjectionReportFieldType rangeField, ObjectionReportFieldType textField, RangeI block)
        {
            var cell = new Cell();
            foreach (var remark in remarks)
            {
                var plaintiff = remark.Side == Party.Plaintiff;
                var format = (plaintiff ? column.PlaintiffFormat : column.DefendantFormat) ?? string.Empty;
                var color = plaintiff ? column.PlaintiffColor : column.DefendantColor;
                format = format.Replace($"<{rangeField}>", remark.Range.ToString());
                var at = format.IndexOf($"<{textField}>", StringComparison.Ordinal);
                if (cell.Runs.Count > 0)
                    cell.Runs.Add(new Run(Str.Nl2, false, color));
                cell.Runs.Add(new Run(at >= 0 ? format[..at] : format, true, color));
                cell.Runs.Add(new Run(remark.Text, false, color));
            }

            _merged.Add(new Merged(ColumnIndex(column), block, cell));
            _rowCount = Math.Max(_rowCount, block.End + 1);
        }

        private void Add(int row, int column, string text, bool bold, Color color, bool center = false)
        {
            if (!_cells.TryGetValue((row, column), out var cell))
                _cells[(row, column)] = cell = new Cell();
            cell.Center = center;
            cell.Runs.Add(new Run(text ?? string.Empty, bold, color));
            _rowCount = Math.Max(_rowCount, row + 1);
        }

        /// <summary>
        /// Row heights from their wrapped cells; a merged cell taller than its rows lengthens its
        /// last row. Rows then go onto pages, a block kept whole when it fits on one page.
        /// </summary>
        public List<RangeI> Paginate(Fonts fonts, float bodyHeight)
        {
            var lineHeight = fonts.LineHeight;
            _heights = new float[_rowCount];
            for (var row = 0; row < _rowCount; row++)
                _heights[row] = lineHeight + 2 * Padding;
            foreach (var ((row, column), cell) in _cells)
                _heights[row] = Math.Max(_heights[row], CellHeight(fonts, cell, column));
            foreach (var merged in _merged)
            {
                var height = CellHeight(fonts, merged.Cell, merged.Column);
                var spanned = Enumerable.Range(merged.Rows.Begin, merged.Rows.Length).Sum(r => _heights[r]);
                if (height > spanned)
                    _heights[merged.Rows.End] += height - spanned;
            }

            var available = bodyHeight - HeaderHeight(fonts);
            var pages = new List<RangeI>();
            var first = 0;
            var used = 0f;
            for (var row = 0; row < _rowCount; row++)
            {
                // A block starting here moves whole to a new page when it fits on one.
                var block = _blocks.FirstOrDefault(b => b.Rows.Begin == row);
                var need = block is null ? _heights[row] : Enumerable.Range(row, block.Rows.Length).Sum(r => _heights[r]);
                if (row > first && used + (need <= available ? need : _heights[row]) > available)
                {
                    pages.Add(new RangeI(first, row - 1));
                    first = row;
                    used = 0;
                }

                used += _heights[row];
            }

            pages.Add(_rowCount == 0 ? RangeI.Empty : new RangeI(first, _rowCount - 1));
            return pages;
        }

        /// <summary>The header row, then the rows of <paramref name="rows"/>, with column rules and block frames.</summary>
        public void DrawPage(SKCanvas canvas, Fonts fonts, RangeI rows)
        {
            using var line = new SKPaint { Color = SKColors.Black, StrokeWidth = 0.5f, IsStroke = true };
            using var shade = new SKPaint { Color = ShadeColor };
            var left = Margin;
            var top = Margin;
            var headerHeight = HeaderHeight(fonts);
            var rowTops = new Dictionary<int, float>();
            var y = top + headerHeight;
            if (!rows.IsEmpty)
            {
                for (var row = rows.Begin; row <= rows.End; row++)
                {
                    rowTops[row] = y;
                    y += _heights[row];
                }
            }

            var bottom = y;
            foreach (var block in _blocks.Where(b => rowTops.ContainsKey(b.Rows.Begin) || rowTops.ContainsKey(b.Rows.End)))
            {
                var blockTop = rowTops.TryGetValue(block.Rows.Begin, out var t) ? t : top + headerHeight;
                var blockBottom = rowTops.TryGetValue(block.Rows.End, out var b) ? b + _heights[block.Rows.End] : bottom;
                var x0 = left + _widths.Take(block.Column).Sum();
                var x1 = left + _widths.Take(block.Column + block.Span).Sum();
                var x2 = left + _widths.Sum();
                if (block.Shaded)
                    canvas.DrawRect(new SKRect(x0, blockTop, x2, blockBottom), shade);
                canvas.DrawLine(x0, blockTop, x1, blockTop, line);
                canvas.DrawLine(x0, blockBottom, x1, blockBottom, line);
            }

            // Header: each report column's title centred over the cells it spans.
            var x = left;
            foreach (var column in _report.Columns)
            {
                var width = _widths.Skip(ColumnIndex(column)).Take(ColumnSpan(column)).Sum();
                var header = new Cell { Center = true };
                header.Runs.Add(new Run(column.Header ?? string.Empty, true, Colors.Black));
                DrawCell(canvas, fonts, header, x, top, width);
                x += width;
                if (column != _report.Columns.Last())
                    canvas.DrawLine(x, top, x, bottom, line);
            }

            canvas.DrawLine(left, top + headerHeight, x, top + headerHeight, line);

            foreach (var ((row, column), cell) in _cells)
            {
                if (rowTops.TryGetValue(row, out var rowTop))
                    DrawCell(canvas, fonts, cell, left + _widths.Take(column).Sum(), rowTop, _widths[column]);
            }

            foreach (var merged in _merged.Where(m => rowTops.ContainsKey(m.Rows.Begin)))
            {
                var cellLeft = left + _widths.Take(merged.Column).Sum();
                canvas.Save();
                canvas.ClipRect(new SKRect(cellLeft, top, cellLeft + _widths[merged.Column], bottom));
                DrawCell(canvas, fonts, merged.Cell, cellLeft, rowTops[merged.Rows.Begin], _widths[merged.Column]);
                canvas.Restore();
            }
        }

        private float HeaderHeight(Fonts fonts)
            => _report.Columns.Select(c =>
            {
                var header = new Cell();
                header.Runs.Add(new Run(c.Header ?? string.Empty, true, Colors.Black));
                return CellHeight(fonts, header, ColumnIndex(c), ColumnSpan(c));
            }).DefaultIfEmpty(fonts.LineHeight + 2 * Padding).Max();

        private float CellHeight(Fonts fonts, Cell cell, int column, int span = 1)
            => Wrap(fonts, cell, _widths.Skip(column).Take(span).Sum() - 2 * Padding).Count * fonts.LineHeight + 2 * Padding;

        private static void DrawCell(SKCanvas canvas, Fonts fonts, Cell cell, float x, float y, float width)
        {
            using var paint = new SKPaint { IsAntialias = true };
            var baseline = y + Padding - fonts.Regular.Metrics.Ascent;
            foreach (var line in Wrap(fonts, cell, width - 2 * Padding))
            {
                var lineWidth = line.Sum(p => fonts.Of(p.Run).MeasureText(p.Text));
                var px = x + Padding + (cell.Center ? (width - 2 * Padding - lineWidth) / 2 : 0);
                foreach (var piece in line)
                {
                    var font = fonts.Of(piece.Run);
                    paint.Color = piece.Run.Color.ToSKColor();
                    canvas.DrawText(piece.Text, px, baseline, SKTextAlign.Left, font, paint);
                    px += font.MeasureText(piece.Text);
                }

                baseline += fonts.LineHeight;
            }
        }

        /// <summary>
        /// Breaks the cell's runs into lines no wider than <paramref name="width"/>: at spaces
        /// where possible, inside a word too long for a line of its own, and at every line break.
        /// </summary>
        private static List<List<(Run Run, string Text)>> Wrap(Fonts fonts, Cell cell, float width)
        {
            var lines = new List<List<(Run Run, string Text)>> { new() };
            var used = 0f;
            foreach (var run in cell.Runs)
            {
                var font = fonts.Of(run);
                var paragraphs = run.Text.Replace("\r\n", "\n").Split('\n');
                for (var p = 0; p < paragraphs.Length; p++)
                {
                    if (p > 0)
                    {
                        lines.Add(new());
                        used = 0;
                    }

                    foreach (var word in paragraphs[p].Split(' '))
                    {
                        var text = lines[^1].Count > 0 && used > 0 ? " " + word : word;
                        var w = font.MeasureText(text);
                        if (used + w > width && used > 0)
                        {
                            lines.Add(new());
                            used = 0;
                            text = word;
                            w = font.MeasureText(text);
                        }

                        while (w > width && text.Length > 1)
                        {
                            var fit = Math.Max(1, font.BreakText(text, width));
                            lines[^1].Add((run, text[..fit]));
                            lines.Add(new());
                            text = text[fit..];
                            w = font.MeasureText(text);
                        }

                        lines[^1].Add((run, text));
                        used += w;
                    }
                }
            }

            return lines;
        }

        private int ColumnIndex(ObjectionReportColumn column)
            => _report.Columns.TakeWhile(c => c != column).Sum(ColumnSpan);

        /// <summary>Designations and counters columns take two cells, page/line and text.</summary>
        private static int ColumnSpan(ObjectionReportColumn column)
            => column is DesignationsColumn or CountersColumn ? 2 : 1;

        /// <summary>
        /// The page/line cells have a fixed width; the rest is shared by weight, 1.5 for a
        /// transcript text cell and 1 for any other.
        /// </summary>
        private static float[] ColumnWidths(ObjectionReport report, float total)
        {
            var weights = new List<float>();
            var fixedWidth = 0f;
            foreach (var column in report.Columns)
            {
                if (ColumnSpan(column) == 2)
                {
                    weights.Add(-1);
                    weights.Add(1.5f);
                    fixedWidth += PageLineWidth;
                }
                else
                {
                    weights.Add(1);
                }
            }

            var weightSum = weights.Where(w => w > 0).Sum();
            return weights.Select(w => w < 0 ? PageLineWidth : w / weightSum * (total - fixedWidth)).ToArray();
        }
    }

    /// <summary>The regular and bold faces the table is written in.</summary>
    private sealed class Fonts : IDisposable
    {
        public Fonts(float size)
        {
            Regular = new SKFont(Typeface(SKFontStyleWeight.Normal), size) { Subpixel = true };
            Bold = new SKFont(Typeface(SKFontStyleWeight.Bold), size) { Subpixel = true };
            LineHeight = Regular.Spacing;
        }

        public SKFont Regular { get; }

        public SKFont Bold { get; }

        public float LineHeight { get; }

        public SKFont Of(Run run) => run.Bold ? Bold : Regular;

        /// <summary>The bundled Source Sans when it is registered, else the system's default face in that weight.</summary>
        private static SKTypeface Typeface(SKFontStyleWeight weight)
            => SkiaFontManager.GetTypeface(FontFamily.SourceSans, weight)
               ?? SKTypeface.FromFamilyName(null, weight, SKFontStyleWidth.Normal, SKFontStyleSlant.Upright);

        public void Dispose()
        {
            Regular.Dispose();
            Bold.Dispose();
        }
    }
}
