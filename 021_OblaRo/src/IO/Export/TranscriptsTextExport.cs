/*
 * Writes the transcripts of one or more depositions into one plain-text file with a fixed-width
 * page layout. Export runs ExportInternal through TaskHelper. Each deposition opens its own
 * writer: the first overwrites the file and later ones append to it. Four settings, read once,
 * decide whether line numbers, page numbers, form-feed breaks and timestamps appear.
 */
using OblaRo.Collections;
using OblaRo.Models;
using OblaRo.Threading;

namespace OblaRo.IO.Export;

public class TranscriptsTextExport(IReadOnlyArray<Deposition> records, string outputPath, IExportContext exportContext)
    : TextExport<Deposition>(records, outputPath, exportContext)
{
    public override IExportToFile Clone(string newOutputPath, bool deepCopy = false) =>
        new TranscriptsTextExport(Records, newOutputPath, ExportContext);

    public override Task Export(IExecutionStatus status) => 
        TaskHelper.InvokeAndReturnAsTask(ExportInternal, status);

    private void ExportInternal(IExecutionStatus status)
    {
        bool includeLineNumbers = ExportContext.Settings.IncludeLineNumbersInTranscriptTextExport;
        bool includePageNumbers = ExportContext.Settings.IncludePageNumbersInTranscriptTextExport;
        bool includePageBreaks = ExportContext.Settings.IncludePageBreaksInTranscriptTextExport;
        bool includeTimeStamps = ExportContext.Settings.IncludeTimestampsInTranscriptTextExport;
        bool append = false;

        foreach (var deposition in Records)
        {
            // A deposition without transcript lines stops the export with an exception, and what
            // earlier depositions wrote stays in the file.
            if (!deposition.TryGetTranscriptLines(out var transcriptLines)) throw new Exception();

            FileManager.EnsureFolder(System.IO.Path.GetDirectoryName(Path)!);
            // The using declaration disposes this writer at the end of each outer iteration, so
            // the next deposition can reopen the file in append mode.
            using var writer = new System.IO.StreamWriter(Path, append);
            append = true;
            {
                int page = 0;

                foreach (var line in transcriptLines)
                {
                    int linePage = line.Page;
                    int lineNum = line.Line;
                    string text = line.PrefixedText;

                    string emptyLine = new string(' ', 72);
                    // Unsynced lines get twelve spaces, the width of an hh:mm:ss.fff stamp, so the
                    // text column stays aligned.
                    string time = line.IsSynced ? line.VideoStartTime.ToString(@"hh\:mm\:ss\.fff") : new string(' ', 12);

                    // page resets to 0 for each deposition, so every deposition starts with a
                    // header.
                    if (linePage > page)
                    {
                        // Only a deposition's first page skips the footer, because its page
                        // matches the first transcript line's page.
                        page = linePage;

                        // New page
                        if (linePage != transcriptLines[0].Page)
                        {
                            // -- Add Footer ------------------
                            writer.WriteLine();
                            writer.WriteLine();
                            writer.WriteLine();
                            writer.WriteLine();

                            if (includePageBreaks)
                            {
                                writer.WriteLine("\f");
                            }
                            else
                            {
                                writer.WriteLine();
                            }

                            // -- Add header spacing --
                            if (includePageNumbers)
                            {
                                // The page number follows 72 spaces, and three blank lines then
                                // separate the header from the text.
                                writer.WriteLine(emptyLine + linePage);
                            }
                            else
                            {
                                writer.WriteLine();
                            }

                            writer.WriteLine();
                            writer.WriteLine();
                            writer.WriteLine();
                        }
                        else
                        {
                            // -- Add header spacing --
                            if (includePageNumbers)
                            {
                                writer.WriteLine(emptyLine + linePage);
                            }
                            else
                            {
                                writer.WriteLine();
                            }

                            writer.WriteLine();
                            writer.WriteLine();
                            writer.WriteLine();
                        }
                    }

                    string space = new string(' ', 2);
                    string extraSpace1 = lineNum > 9 ? new string(' ', 4) : new string(' ', 3);
                    string extraSpace2 = lineNum > 9 ? new string(' ', 9) : new string(' ', 10);

                    if (includeTimeStamps) writer.Write(time);

                    if (includeLineNumbers)
                    {
                        // The added "\n" plus WriteLine's own newline puts a blank line after
                        // every transcript line.
                        writer.WriteLine(extraSpace2 + lineNum.ToString() + space + text + "\n");
                    }
                    else
                    {
                        // Without numbers the indent is always thirteen spaces (10+3 or 9+4), the
                        // width of the number column plus its two-space gap.
                        writer.WriteLine(extraSpace2 + extraSpace1 + text + "\n");
                    }
                }
            }
        }
    }
}
