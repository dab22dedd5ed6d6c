/*
 * Writes one deposition's transcript to an MDB file as three tables. Info holds one summary row,
 * MPEGS holds one row per child media segment, and Main holds a page-marker row at each page
 * change plus one row per transcript line. Export loads the children first because MPEGS and Main
 * both read them, then passes the tables to the context's MDB writer; writer failures are logged
 * and rethrown.
 */
using OblaRo.Data;
using OblaRo.Models;
using OblaRo.Threading;
using OblaRo.Transcripts;

namespace OblaRo.IO.Export;

public class TranscriptsSanctionExport : FileBase, IExportToFile
{
    public Deposition Record { get; }
    public IExportContext ExportContext { get; }
    public string DisplayName { get; }

    public TranscriptsSanctionExport(Deposition record, string outputPath, IExportContext exportContext) : base(outputPath, exportContext.FileManager)
    {
        Record = record;
        ExportContext = exportContext;
        DisplayName = Filename ?? string.Empty;
    }

    public IExportToFile Clone(string newOutputPath, bool deepCopy = false) =>
        new TranscriptsSanctionExport(Record, newOutputPath, ExportContext);

    public async Task Export(IExecutionStatus status)
    {
        // A deposition without a transcript produces no file.
        if (Record.Transcript is null) return;

        await Record.LoadChildren(ExportContext.Repository);

        var sanctionTables = new List<MdbTableData>()
        {
            BuildInfoTable(),
            await BuildMPEGsTable(),
            BuildMainTable(),
        };
        // ext is the path of _sanction.mdb in the schema folder, and the writer receives it ahead
        // of the output Path.
        string ext = System.IO.Path.Combine(FileManager.Paths.SchemaFolder, "_sanction.mdb");

        try
        {
            await ExportContext.MdbWriter.Write(ext, Path, sanctionTables, status.CancellationToken);
        }
        catch (Exception ex)
        {
            Log.Handle(ex);
            throw;
        }
    }

    private MdbTableData BuildInfoTable()
    {
        var columnNames = new[]
        {
            "Index",
            "MediaGroup",
            "SourceCase",
            "FirstName",
            "LastName",
            "Date",
            "StartPage",
            "EndPage",
            "LinesPerPage",
            "Complete"
        };
        var rows = new List<IReadOnlyList<string>>();

        if (Record.Transcript is { } transcript)
        {
            // If the deponent name can't be split, first and last stay empty and the row is still
            // written.
            var nameParts = TranscriptToolkit.SplitToFirstLastName(transcript.Deponent, true);
            string first = string.Empty, last = string.Empty, barcode = Record.Barcode ?? string.Empty;

            if (nameParts is not null)
            {
                first = nameParts[0].Trim();
                last = nameParts[1].Trim();
            }

            // The general date-time pattern with invariant info keeps the text independent of the
            // machine's culture; a missing date is written as empty.
            string date = transcript.Date?.ToString("g", System.Globalization.DateTimeFormatInfo.InvariantInfo) ?? string.Empty;
            string linesPerPage = transcript.LinesPerPage.ToString();
            Record.TryGetTranscriptLines(out var lines);
            // Start and end pages come from the first and last entries of transcript.Lines, so
            // that list needs at least one entry.
            string startPage = transcript.Lines[0].Page.ToString();
            string endPage = transcript.Lines[transcript.Lines.Count - 1].Page.ToString();

            // Get case number from the case folder name
            string caseId = ExportContext.CasePaths.CaseFolder;
            // Keeps the text after the last directory separator, so a folder whose last segment is
            // 12345 gives 12345. With no separator, LastIndexOf returns -1 and the whole string is
            // kept.
            string caseNum = caseId[(caseId.LastIndexOf(System.IO.Path.DirectorySeparatorChar) + 1)..];

            rows.Add(["1", barcode, caseNum, first, last, date, startPage, endPage, linesPerPage, "0"]);
        }

        return new MdbTableData { TableName = "Info", ColumnNames = columnNames, Rows = rows };
    }

    private async Task<MdbTableData> BuildMPEGsTable()
    {
        var columnNames = new[]
        {
            "Index",
            "MediaGroup",
            "ID",
            "FullPath",
            "Duration",
            "Offset",
            "LineStart",
            "LineEnd",
            "SyncState",
        };
        var rows = new List<IReadOnlyList<string>>();

        var segmentList = await Record.GetChildren(ExportContext.Repository);
        if (segmentList is not null)
        {
            string index = "1";
            // index is the value written for the current row and i runs one ahead of it, so three
            // segments get rows numbered 1, 2 and 3.
            int i = int.Parse(index);
            string barcode = Record.Barcode ?? string.Empty;
            string lineStart = string.Empty;
            string lineEnd = string.Empty;
            string syncState = string.Empty;

            foreach (var segment in segmentList)
            {
                ++i;
                string mediaId = segment.Barcode.ToString();
                // Uses the path from TryFindExistingMediaPath when that succeeds, otherwise the
                // segment's absolute file path.
                string path = segment.TryFindExistingMediaPath(out string ab) ? ab : segment.GetAbsoluteFilePath();
                // Duration and offset are the length and start of the limit's time range in
                // seconds, formatted with the current culture; a segment without a Limit leaves
                // both empty.
                string duration = segment.Limit?.TimeRange.Duration.TotalSeconds.ToString() ?? string.Empty;
                string offset = segment.Limit?.TimeRange.Begin.TotalSeconds.ToString() ?? string.Empty;

                rows.Add([index, barcode, mediaId, path, duration, offset, lineStart, lineEnd, syncState]);
                index = i.ToString();
            }
        }

        return new MdbTableData { TableName = "MPEGS", ColumnNames = columnNames, Rows = rows };
    }

    private MdbTableData BuildMainTable()
    {
        var columnNames = new[]
        {
            "Index",
            "Timecode",
            "TimeStamp",
            "Temp",
            "PageNum",
            "LineNum",
            "NoDisplay",
            "Text",
            "Native",
            "Redact",
        };
        var rows = new List<IReadOnlyList<string>>();
        Record.TryGetTranscriptLines(out var lines);
        if (lines is null)
        {
            return new MdbTableData { TableName = "Main", ColumnNames = columnNames, Rows = rows };
        }

        // Get the number of whitespace lines and get a transcript that doesn't contain the whitespace
        int whitespaceLines = lines.Reverse().TakeWhile(l => string.IsNullOrWhiteSpace(l.Text)).Count();
        // Only trailing blank lines are dropped: ten lines whose last two are whitespace leave
        // eight, while blank lines in the middle stay.
        lines = lines.Take(lines.Count - whitespaceLines).ToReadOnly();

        string lineIndex = "0"; // the total line count, used internally
        int i = int.Parse(lineIndex);
        string time = string.Empty;
        string timeStamp = string.Empty;
        string noDisplay = "0";
        string nativeDisplay = string.Empty;
        string redact = "0";

        // Starts from the first child, so at least one child must be loaded; seg is looked up
        // again only when a line's VideoId differs from its BarcodeId.
        var seg = Record.Children[0];
        var limit = seg.Limit;
        int currentPage = 0;

        foreach (var line in lines)
        {
            ++i;

            // Add page number line
            if (currentPage < line.PageLine.Page)
            {
                // A PG row is added only when the page number rises, and it takes the index before
                // the line's row. The first line on page 1 gets a PG row with index 1 and an LN
                // row with index 2.
                lineIndex = i.ToString();
                currentPage = line.PageLine.Page;
                rows.Add([lineIndex, time, timeStamp, "PG", currentPage.ToString(), "0", noDisplay, $"page {currentPage}", nativeDisplay, redact]);
                ++i;
            }

            lineIndex = i.ToString();

            if (seg?.BarcodeId != line.VideoId)
            {
                // SingleOrDefault returns null when no child has this id and throws when more than
                // one does.
                seg = Record.Children.SingleOrDefault(s => s.BarcodeId == line.VideoId);
                limit = seg?.Limit;
            }

            // limit is null here when no segment matched or the matched segment has no Limit.
            Guard.IsNotNull(limit);

            if (line.IsSynced)
            {
                // A segment starting at 60 s and a line at 15.5 s give time "75.500000" and
                // timestamp "00:01:15".
                var start = limit.StartTime + line.VideoStartTime;
                time = start.TotalSeconds.ToString("0.000000", System.Globalization.CultureInfo.InvariantCulture);
                timeStamp = $"{start.Hours:D2}:{start.Minutes:D2}:{start.Seconds:D2}";
            }
            else
            {
                time = string.Empty;
                timeStamp = string.Empty;
            }

            rows.Add([lineIndex, time, timeStamp, "LN", line.PageLine.Page.ToString(), line.PageLine.Line.ToString(), noDisplay, line.PrefixedText, nativeDisplay, redact]);
        }

        return new MdbTableData { TableName = "Main", ColumnNames = columnNames, Rows = rows };
    }
}
