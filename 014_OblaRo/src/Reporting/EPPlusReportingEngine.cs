/*
 * Builds an Excel workbook for an objection report with EPPlus: Generate accepts exactly one
 * report, and GenerateObjectionReport writes a header row, then lays out each report element in
 * its columns. GetCurrentRow picks each element's starting row from the vertical ranges already
 * stored on earlier elements, so elements must be written in list order and each range recorded
 * before the next element is placed. Designation blocks write transcript lines and then
 * objections, which in turn place responses and rulings beside them. Long party text is wrapped
 * across cells by WriteSplit, GetSplitText and GetWord as rich-text runs, and the saved file's
 * path is returned.
 */
using OblaRo.Collections;
using OblaRo.Drawing;
using OblaRo.IO;
using OblaRo.Models;
using OblaRo.Services;
using OblaRo.Threading;
using OfficeOpenXml;
using OfficeOpenXml.Style;
using System.Text;

namespace OblaRo.Reporting;

[ServiceRegistration(CreationPolicy.Transient, typeof(IMsExcelReportingEngine))]
public class EPPlusReportingEngine : ServiceBase, IMsExcelReportingEngine
{
	public EPPlusReportingEngine(Lazy<IOblaRoContext> oblaRoContext) : base(oblaRoContext)
	{ }

	/// <summary>
	/// Takes exactly one report, and any report type other than ObjectionReport throws
	/// ArgumentException. The work runs synchronously and comes back as an already completed task.
	/// </summary>
	public Task<string> Generate(IReadOnlyArray<Report> reports, string outputPath, IExecutionStatus status)
	{
		Guard.IsCountBetween(1, 1, reports, nameof(reports));
		Report report = reports[0];
		Guard.IsNotNull(report, nameof(report));

		if (report is ObjectionReport objRpt)
		{
			return Task.FromResult(GenerateObjectionReport(objRpt, outputPath, status));
		}

		throw new ArgumentException("Unknown report type.");
	}

	protected string GenerateObjectionReport(ObjectionReport report, string outputPath, IExecutionStatus status)
	{
		status.Message = (report.Script.Id + " " + report.Script.Name).Trim();
		// The workbook is written to this resolved path, which may differ from outputPath, and it
		// is this path that the method returns.
		string fillablePath = (OblaRoContext.FileManager.GetFirstAvailableFilePath(outputPath));

		var els = report.Elements;
		using (ExcelPackage ePkg = new ExcelPackage(new FileInfo(fillablePath)))
		{
			ExcelWorksheet worksheet = ePkg.Workbook.Worksheets.Add("Report");
			RangeI bounds = WriteHeader(worksheet, report);

			int i = 0;
			// WriteHeader uses row 1, so content begins on row 2, which WriteDepositionHeader
			// checks for to decide whether it needs a spacing row.
			int row = bounds.End + 1;
			foreach (var el in els)
			{
				// Must run before the element is written, because it reads VerticalRange of
				// earlier elements, which is set just below.
				int currentRow = GetCurrentRow(row, i++, els, report);
				switch (el)
				{
					case ObjectionReportDesignations d1: bounds = WriteDesignations(worksheet, d1, currentRow, report); break;
					case ObjectionReportDepositionHeader h: bounds = WriteDepositionHeader(worksheet, h, currentRow, report); break;
					case ObjectionReportTranscriptText t: bounds = WriteTranscriptText(worksheet, t, currentRow, report); break;
				}
				// An element matching none of the cases keeps the previous element's range, or the
				// header's if it comes first.
				el.VerticalRange = bounds;
			}

			// Calculating updates cell values and allows other aspects to work properly, such as wrapping.
			ePkg.Workbook.Calculate();
			ePkg.Save();
		}

		return fillablePath;
	}

	/// <summary>
	/// The first element starts at startRow. StackedOffset puts every element directly below the
	/// previous one, whatever its column. Stacked, and transcript text in Transcript, go below the
	/// nearest earlier element in the same column, or at startRow if there is none. Other
	/// Transcript elements take the row after the nearest same-column element, but at least the row
	/// after the nearest same-column ObjectionReportDesignation. For example, if they end at rows
	/// 12 and 9, the result is max(13, 10) = 13. Unknown arrangements throw.
	/// </summary>
	public int GetCurrentRow(int startRow, int currentElementIndex, IReadOnlyList<ObjectionReportDeposition> elements,
	                         ObjectionReport report)
	{
		var el    = elements[currentElementIndex];
		var col  = el.Column;
		switch (report.DesignationArrangement)
		{
			case DesignationArrangement.Stacked
				when currentElementIndex == 0:
			case DesignationArrangement.StackedOffset
				when currentElementIndex == 0:
			case DesignationArrangement.Transcript
				when currentElementIndex == 0:
				return startRow;
			case DesignationArrangement.StackedOffset:
				return elements[currentElementIndex - 1].VerticalRange.End + 1;
			case DesignationArrangement.Stacked:
			case DesignationArrangement.Transcript:
			{
				// Check backwards in the same column; return the row after the previous element,
				// otherwise return startRow.
				if (report.DesignationArrangement == DesignationArrangement.Stacked ||
				    el is ObjectionReportTranscriptText)
				{
					for (int i = currentElementIndex - 1; i >= 0; i--)
					{
						var previousEl = elements[i];
						if (previousEl.Column == col)
						{
							return previousEl.VerticalRange.End + 1;
						}
					}
					return startRow;
				}

				int rowNum = -1;
				for (int i = currentElementIndex - 1; i >= 0; i--)
				{
					var previousEl = elements[i];
					if (previousEl.Column == col)
					{
						if (previousEl is ObjectionReportDesignation)
						{
							return Math.Max(rowNum, previousEl.VerticalRange.End + 1);
						}
						if (rowNum == -1)
						{
							rowNum = previousEl.VerticalRange.End + 1;
						}
					}
				}
				return Math.Max(rowNum, startRow);
			}
			default:
				throw new ArgumentException($"Unknown designation arrangement: '{report.DesignationArrangement}'");
		}
	}

	/// <summary>
	/// Returns the 1-based sheet column where the column starts, adding up the spans of the columns
	/// before it. For example, after a designations column of span 3 the next column is 4. A column
	/// not in the report gets the first sheet column past the last one.
	/// </summary>
	public int GetColumnNumber(ObjectionReportColumn column, ObjectionReport report)
	{
		int colNum = 1;
		foreach (var col in report.Columns)
		{
			if (col == column)
			{
				return colNum;
			}

			colNum += GetColumnSpan(col, out _);
		}

		return colNum;
	}

	/// <summary>
	/// Designations and counters columns take three sheet columns, with widths 15, 50 and 8
	/// matching the three cells written per transcript line. Every other column takes one sheet
	/// column of width 30.
	/// </summary>
	private int GetColumnSpan(ObjectionReportColumn column, out float[] widths)
	{
		if (column is DesignationsColumn || column is CountersColumn)
		{
			widths = [ 15, 50, 8 ];
			return 3;
		}

		widths = [ 30 ];
		return 1;
	}

	/// <summary>
	/// Writes every column title into row 1, merging the cells of multi-column groups and setting
	/// their widths, and returns the one-row range it used.
	/// </summary>
	protected RangeI WriteHeader(ExcelWorksheet worksheet, ObjectionReport report)
	{
		var cols = report.Columns;

		int colNum = 1;
		var range = new RangeI(1, 1);
		foreach (var col in cols)
		{
			int colSpan = GetColumnSpan(col, out var widths);
			var cell = worksheet.Cells[1, colNum, 1, colNum + colSpan - 1];
			if (colSpan > 1)
			{
				cell.Merge = true;
				for (int j = 0; j < widths.Length && j < colSpan; j++)
				{
					worksheet.Column(colNum + j).Width = widths[j];
				}
			}
			else if (widths.Length > 0)
			{
				worksheet.Column(colNum).Width = widths[0];
			}

			// A thin left border on the whole column after the group draws the divider between
			// this group and the next.
			worksheet.Column(colNum + colSpan).Style.Border.Left.Style = ExcelBorderStyle.Thin;
			cell.Style.HorizontalAlignment = ExcelHorizontalAlignment.Center;
			cell.Style.Border.Bottom.Style = ExcelBorderStyle.Thin;
			AddRichText(cell, col.Header, true);

			colNum += colSpan;
		}
		return range;
	}

	protected RangeI WriteTranscriptText(ExcelWorksheet worksheet, ObjectionReportTranscriptText el, int row, ObjectionReport report)
	{
		int column = GetColumnNumber(el.Column!, report);
		return WriteTranscriptText(worksheet, el, column, row);
	}

	/// <summary>
	/// In Stacked and StackedOffset the range runs one row past the last transcript line, leaving a
	/// blank row. In Transcript, a header row comes first, the text is bold and the range ends on
	/// the last line written. Objections are then written from the top of the block, so the
	/// returned range covers whichever part is taller.
	/// </summary>
	protected RangeI WriteDesignations(ExcelWorksheet worksheet, ObjectionReportDesignations el, int row, ObjectionReport report)
	{
		int column = GetColumnNumber(el.Column!, report);

		int orig = row;
		bool longitudinal = report.DesignationArrangement == DesignationArrangement.Stacked ||
		                    report.DesignationArrangement == DesignationArrangement.StackedOffset;
		bool tight   = !longitudinal;
		bool quotify = !longitudinal;
		if (tight)
		{
			// The header shows the duration of the first designation only, and zero when there are
			// no designations.
			var duration = el.Designations.FirstOrDefault()?.Designation.Duration ?? TimeSpan.Zero;
			row = WriteDesignationHeader(worksheet, el.Deposition, el.PageLineRange, duration, column, row).End + 1;
		}
		foreach (var des in el.Designations)
		{
			// Each designation's highlighter colour is held to the report's maximum perceived
			// lightness before it is used.
			var color = Colors.ConstrainPerceivedBrightness(des.Highlighter.Color, report.MaxPerceivedTextLightness);
			var res = WriteTranscriptText(worksheet, des, column, row, color, quotify);
			// An empty designation returns RangeI.Empty and leaves the row where it was.
			if (!res.IsEmpty) row = res.End + 1;
		}

		// Steps back from the next free row to the last written row, so Transcript blocks carry no
		// trailing blank row.
		if (tight) row -= 1;

		int lastRow = row;

		if (el.Objections.Any())
		{
			ObjectionReportColumn? currentCol = null;
			foreach (var obj in el.Objections)
			{
				// Each run of consecutive objections in one column restarts at the top of the
				// block (below the header row in Transcript) and stacks downward.
				if (obj.Column != currentCol)
				{
					row = tight ? orig + 1 : orig;
					currentCol = obj.Column;
				}
				var rng = WriteObjection(worksheet, obj, row, 1, report);
				row = rng.End + 1;
				if (rng.End > lastRow) lastRow = rng.End;
			}
		}

		return new RangeI(orig, Math.Max(orig, lastRow));
	}

	/// <summary>
	/// Uses the plaintiff format and colour for plaintiff objections and the defendant ones for any
	/// other side. The page-line placeholder is filled in, a bold prefix is written, and then the
	/// objection text follows, wrapped at 30 characters per cell. Responses and rulings restart at
	/// startRow in their own columns, so they sit beside the objection. The range ends padAfter
	/// rows past the lowest row any of them used.
	/// </summary>
	protected RangeI WriteObjection(ExcelWorksheet worksheet, ObjectionReportObjection el, int row, int padAfter, ObjectionReport report)
	{
		var startRow = row;
		int column = GetColumnNumber(el.Column!, report);
		var col    = el.Column;
		var fmt    = el.Objection.Side == Models.Party.Plaintiff ? col!.PlaintiffFormat : col!.DefendantFormat;
		var color  = el.Objection.Side == Models.Party.Plaintiff ? col.PlaintiffColor : col.DefendantColor;
		var fmtFmt = fmt.Replace($"<{ObjectionReportFieldType.ObjectionToPgLnRange}>", el.Objection.Range.ToString());
		var cell = worksheet.Cells[row, column];
		// With empty entries removed, a format that is only the placeholder gives null and no
		// prefix. Otherwise the first non-empty piece around the placeholder is kept.
		var split = fmtFmt.Split([$"<{ObjectionReportFieldType.Objection}>" ], StringSplitOptions.RemoveEmptyEntries).FirstOrDefault();
		int linePos = 0;
		int lineW = 30;
		// The prefix leaves linePos at its length, so the text continues in the same cell. An
		// 11-character prefix, for example, leaves room for up to 19 more characters.
		if (split != null) WriteSplit(split, ref cell, column, ref row, ref linePos, lineW, bold: true, color: color);
		WriteSplit(el.Objection.Text, ref cell, column, ref row, ref linePos, lineW, color: color);

		int lastRow = row;

		if (el.Responses.Any())
		{
			ObjectionReportColumn? currentCol = null;
			foreach(ObjectionReportResponse resp in el.Responses)
			{
				if (resp.Column != currentCol)
				{
					row = startRow;
					currentCol = resp.Column;
				}
				var rng = WriteResponse(worksheet, resp, row, 1, report);
				row = rng.End + 1;
				// Responses and rulings use padAfter 1, so End - 1 is their last written row; lastRow
				// ends up as the lowest row used by any part of this objection.
				if (rng.End - 1 > lastRow) lastRow = rng.End - 1;
			}
		}

		if (el.Rulings.Any())
		{
			ObjectionReportColumn? currentCol = null;
			foreach(ObjectionReportRuling rul in el.Rulings)
			{
				if (rul.Column != currentCol)
				{
					row = startRow;
					currentCol = rul.Column;
				}
				var rng = WriteRuling(worksheet, rul, row, 1, report);
				row = rng.End + 1;
				if (rng.End - 1 > lastRow) lastRow = rng.End - 1;
			}
		}

		return new RangeI(startRow, lastRow + padAfter);
	}

	/// <summary>
	/// Same layout as WriteObjection, using the response placeholders. The range ends padAfter rows
	/// past the last row written.
	/// </summary>
	protected RangeI WriteResponse(ExcelWorksheet worksheet, ObjectionReportResponse el, int row, int padAfter, ObjectionReport report)
	{
		var startRow = row;
		int column = GetColumnNumber(el.Column!, report);
		var col    = el.Column;
		var fmt    = el.Response.Side == Models.Party.Plaintiff ? col!.PlaintiffFormat : col!.DefendantFormat;
		var color  = el.Response.Side == Models.Party.Plaintiff ? col.PlaintiffColor : col.DefendantColor;
		var fmtFmt = fmt.Replace($"<{ObjectionReportFieldType.ResponseToPgLnRange}>", el.Response.Range.ToString());
		var cell = worksheet.Cells[row, column];
		var split = fmtFmt.Split([$"<{ObjectionReportFieldType.Response}>"], StringSplitOptions.RemoveEmptyEntries).FirstOrDefault();
		int linePos = 0;
		int lineW = 30;
		if (split != null) WriteSplit(split, ref cell, column, ref row, ref linePos, lineW, bold: true, color: color);
		WriteSplit(el.Response.Text, ref cell, column, ref row, ref linePos, lineW, color: color);
		return new RangeI(startRow, row + padAfter);
	}

	/// <summary>
	/// Same layout as WriteObjection, using the ruling placeholders. The range ends padAfter rows
	/// past the last row written.
	/// </summary>
	protected RangeI WriteRuling(ExcelWorksheet worksheet, ObjectionReportRuling el, int row, int padAfter, ObjectionReport report)
	{
		var startRow = row;
		int column = GetColumnNumber(el.Column!, report);
		var col    = el.Column;
		var fmt    = el.Ruling.Side == Models.Party.Plaintiff ? col!.PlaintiffFormat : col!.DefendantFormat;
		var color  = el.Ruling.Side == Models.Party.Plaintiff ? col.PlaintiffColor : col.DefendantColor;
		var fmtFmt = fmt.Replace($"<{ObjectionReportFieldType.RulingOnPgLnRange}>", el.Ruling.Range.ToString());
		var cell = worksheet.Cells[row, column];
		var split = fmtFmt.Split([$"<{ObjectionReportFieldType.Ruling}>"], StringSplitOptions.RemoveEmptyEntries).FirstOrDefault();
		int linePos = 0;
		int lineW = 30;
		if (split != null) WriteSplit(split, ref cell, column, ref row, ref linePos, lineW, bold: true, color: color);
		WriteSplit(el.Ruling.Text, ref cell, column, ref row, ref linePos, lineW, color: color);
		return new RangeI(startRow, row + padAfter);
	}

	/// <summary>
	/// Row 2 is the first row under the header, and anywhere else one row is skipped as a gap. One
	/// cell shows the span from the first child's first page-line to the last child's last
	/// page-line, and the next cell shows the deposition id. First and Last throw if the deposition
	/// has no children. The range starts at the original row, so the gap belongs to this element.
	/// </summary>
	RangeI WriteDepositionHeader(ExcelWorksheet worksheet, ObjectionReportDepositionHeader el, int row,
	                             ObjectionReport report)
	{
		int rowOrg = row;
		int rowWithTranscriptText;
		if (row != 2) rowWithTranscriptText = ++row;
		else rowWithTranscriptText = row;

		int column = GetColumnNumber(el.Column!, report);
		var cell   = worksheet.Cells[row, column];
		var cell2  = worksheet.Cells[row, column + 1];

		var depo = el.Deposition;

		string range = $"{depo.Children.First().Limit.FirstPageLine} - {depo.Children.Last().Limit.LastPageLine}";
		SetStyle(cell, ExcelHorizontalAlignment.Center);
		AddRichText(cell, $"{range}", true);

		string lbl = depo.Id;
		SetStyle(cell2, ExcelHorizontalAlignment.Center);
		AddRichText(cell2, lbl, true);

		return new RangeI(rowOrg, rowWithTranscriptText);
	}

	/// <summary>
	/// Writes the one-row heading of a Transcript-arranged designation block: the page-line range,
	/// the deposition id and the duration.
	/// </summary>
	RangeI WriteDesignationHeader(ExcelWorksheet worksheet, Deposition depo, PageLineRange pgLnRange, TimeSpan duration,
	                              int column, int row)
	{
		var cell0 = worksheet.Cells[row, column];
		var cell = worksheet.Cells[row, column + 1];
		var cell2 = worksheet.Cells[row, column + 2];
		cell0.Value = $"{pgLnRange.Begin} - {pgLnRange.End}";
		cell0.Style.HorizontalAlignment = ExcelHorizontalAlignment.Center;

		cell.Value = depo.Id;
		cell.Style.HorizontalAlignment = ExcelHorizontalAlignment.Left;

		// Whole minutes, then seconds; 125 seconds is shown as "2:05". Minutes are truncated
		// before formatting, so a time like 2:45 shows as "2:45".
		cell2.Value = $"{Math.Truncate(duration.TotalMinutes):N0}:{duration.Seconds:00}";
		cell2.Style.HorizontalAlignment = ExcelHorizontalAlignment.Right;

		return new RangeI(row, row);
	}

	/// <summary>
	/// Writes one row per line: the page-line in the first cell, the prefixed text in the second,
	/// and the third cell only right-aligned. With no lines it returns RangeI.Empty, so callers
	/// keep their row.
	/// </summary>
	RangeI WriteTranscriptText(ExcelWorksheet worksheet, ObjectionReportTranscriptText el, int column, int row, Color? color = null, bool bold = false)
	{
		if (el.Lines.Count == 0)
		{
			return RangeI.Empty;
		}

		int startRow = row;
		Color colorV = color ?? Colors.Black;

		foreach (var line in el.Lines)
		{
			var cell1 = worksheet.Cells[row, column];
			var cell2 = worksheet.Cells[row, column + 1];
			var cell3 = worksheet.Cells[row, column + 2];
			var txt = line.PageLine.ToString();
			SetStyle(cell1, ExcelHorizontalAlignment.Center);
			AddRichText(cell1, txt, bold, colorV);
			txt = line.PrefixedText;
			SetStyle(cell2, ExcelHorizontalAlignment.Left);
			AddRichText(cell2, txt, bold, colorV);
			cell3.Style.HorizontalAlignment = ExcelHorizontalAlignment.Right;
			row++;
		}

		return new RangeI(startRow, row - 1);
	}

	/// <summary>
	/// Writes text to a cell, splitting text up into new <paramref name="cell"/> as necessary.
	/// </summary>
	/// <param name="text">Text to write.</param>
	/// <param name="cell">Starting cell.</param>
	/// <param name="column">Writing column.</param>
	/// <param name="row">Starting row.</param>
	/// <param name="linePos">Length of text currently in <paramref name="cell"/>.</param>
	/// <param name="length">Maximum length of text per cell.</param>
	/// <param name="bold">Should write bold.</param>
	/// <param name="color">Color to write text.</param>
	protected void WriteSplit(string text, ref ExcelRange cell, int column, ref int row, ref int linePos, int length, bool bold = false, Color? color = default)
	{
		// The first chunk gets only the room left in the current cell, length minus the incoming
		// linePos, and later chunks get the full length. After a chunk, if text remains or the
		// text ends with CRLF, writing moves one row down in the same column. Row ends on the last
		// row written, and if a row can't be addressed the loop stops.
		int position = 0;
		int left = linePos;
		string add;
		do
		{
			// If the cell is already full, maxChars is 0, so the chunk is empty and position stays
			// put, and the loop simply moves on to the next row.
			add = GetSplitText(text, ref position, length - left);
			AddRichText(cell, add, bold, color);
			left = 0;
			linePos = add.Length;
			// The last chunk consumes a trailing CRLF, so this adds the blank row it implies and
			// resets linePos so the next write gets a full cell.
			bool addAdditionalBlank = position == text.Length && text.EndsWith("\r\n");
			if (position < text.Length | addAdditionalBlank)
			{
				if (addAdditionalBlank)
				{
					linePos = 0;
				}

				row++;
				try
				{
					cell = cell.Worksheet.Cells[row, column];
				}
				catch (ArgumentException)
				{
					Guard.Break();
					break;
				}
			}
		}
		while (position < text.Length);
	}

	/// <summary>
	/// Builds a chunk of whole words no longer than maxChars and advances position past what it
	/// takes, with words after the first getting one leading space. When the chunk is still empty,
	/// a word longer than maxChars is taken whole; otherwise it is left for the next chunk. A line
	/// break ends the chunk.
	/// </summary>
	private string GetSplitText(string fullText, ref int position, int maxChars)
	{
		if (maxChars <= 0)
		{
			return string.Empty;
		}

		StringBuilder textB = new StringBuilder(maxChars);
		StringBuilder wrdB = new StringBuilder(maxChars);

		int nChars = 0;
		char[] charsA = [ '\r', '\n' ];
		while (nChars < maxChars && position < fullText.Length)
		{
			int pos = position;
			string wrd = GetWord(fullText, ref pos, nChars > 0, wrdB);

			int newLinePos = wrd.IndexOfAny(charsA);
			// Cuts the word at the break, then skips the break character plus at most one further
			// CR and one further LF. For example, "ab", CR, LF, "cd" gives "ab" and moves position
			// to 4, on the 'c'.
			if (newLinePos >= 0)
			{
				var charsB = charsA.ToList();
				wrd = wrd[..newLinePos];
				pos = position + wrd.Length + 1;
				for (; pos < fullText.Length && charsB.Contains(fullText[pos]); pos++)
				{
					charsB.Remove(fullText[pos]);
				}
			}

			if ((nChars + wrd.Length) > maxChars)
			{
				if (nChars != 0)
				{
					break;
				}

				textB.Append(wrd);
				position = pos;
				break;
			}

			textB.Append(wrd);
			nChars += wrd.Length;
			position = pos;

			if (newLinePos >= 0)
			{
				break;
			}
		}

		return textB.ToString();
	}

	/// <summary>
	/// Reads the next word from position into buffer, skipping leading spaces. Only ' ' separates
	/// words, so CR and LF stay inside the word for GetSplitText to find. With prependSpace the
	/// result starts with one space.
	/// </summary>
	private string GetWord(string fullText, ref int position, bool prependSpace, StringBuilder buffer)
	{
		buffer.Clear();

		if (prependSpace)
		{
			buffer.Append(' ');
		}

		while (position < fullText.Length && fullText[position] == ' ')
		{
			position++;
		}

		while (position < fullText.Length && fullText[position] != ' ')
		{
			buffer.Append(fullText[position]);
			position++;
		}

		return buffer.ToString();
	}

	/// <summary>
	/// Applies the given horizontal alignment together with top alignment and wrapping.
	/// </summary>
	void SetStyle(ExcelRange cell, ExcelHorizontalAlignment hAlign)
	{
		cell.Style.HorizontalAlignment = hAlign;
		cell.Style.VerticalAlignment = ExcelVerticalAlignment.Top;
		cell.Style.WrapText = true;
	}

	/// <summary>
	/// Appends a run to the cell, so repeated calls build mixed bold and plain text in one cell, as
	/// WriteSplit does. Empty text on a cell that is not rich text yet only sets an empty value and
	/// doesn't switch the cell to rich text.
	/// </summary>
	private void AddRichText(ExcelRange cell, string text, bool bold, Color? color = null)
	{
		if (!cell.IsRichText && string.IsNullOrEmpty(text))
		{
			cell.Value = "";
			return;
		}
		cell.IsRichText = true;
		var txt = cell.RichText.Add(text);
		txt.Bold = bold;
		if (color != null)
		{
			// Goes through ARGB to convert from the OblaRo colour to System.Drawing.Color.
			txt.Color  = System.Drawing.Color.FromArgb((int)color.Value.Argb);
		}
	}

	/// <summary>
	/// Extension of the workbook files this engine writes.
	/// </summary>
	public string OutputFileExtension => ".xlsx";
}
