/*
 * Reads a SubRip subtitle file into transcript text lines, one per cue, for the legacy
 * text-transcript import it derives from. LoadLines detects the encoding, reads every line and
 * calls TryGetNextLine repeatedly. The two share a ref scan index, so each call resumes where the
 * last one stopped. Each cue becomes a line on page 1 that carries its start time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using OblaRo.Collections;
using OblaRo.Models;
using OblaRo.Threading;
using OblaRo.Utils;

namespace OblaRo.IO.Import;

public class TranscriptsSubRipImport : TranscriptsTextImportLegacy
{
    public TranscriptsSubRipImport(
        string path,
        IImportContext importContext) :
    base (path, importContext)
    {
    }

    public TranscriptsSubRipImport(
        string path,
        Notebook addToNotebook,
        IImportContext importContext) :
    base (path, addToNotebook, importContext)
    {
    }

    public override IReadOnlyArray<TranscriptTextLine> LoadLines(IExecutionStatus status)
    {
        status.ThrowIfCancellationRequested();

        var encoding = TextEncodingHelper.DetectTextFileEncoding(Path) ?? Globals.DefaultEncoding;

        var allLines = File.ReadAllLines(Path, encoding);

        var i = 0;
        var lineSequence = 1;
        var lines = new List<TranscriptTextLine>(allLines.Length);
        // Cues are found by a number no lower than the expected one, which starts at 1 and rises
        // by one per cue read; lines before such a number are skipped.
        while (TryGetNextLine(allLines, lineSequence, ref i, out var line, status))
        {
            status.ThrowIfCancellationRequested();
            // Ends the loop once more cues were read than the file has lines.
            if (allLines.Length < lineSequence)
            {
                break;
            }

            lineSequence++;

            lines.Add(line);
            // Progress is the share of file lines consumed so far.
            status.SetPercentComplete(i, allLines.Length);
        }

        return lines.AsReadOnlyArray();
    }

    private bool TryGetNextLine(
        IReadOnlyList<string> allLines,
        int lineSequence,
        ref int searchIndex,
        out TranscriptTextLine line,
        IExecutionStatus status)
    {
        // Returning false here, or on any later failure, ends the caller's loop, so no further
        // cues are read.
        if (searchIndex >= allLines.Count)
        {
            line = null;
            return false;
        }

        try
        {
            var _ = allLines[searchIndex];
            var __ = allLines.Count;

            var i = searchIndex;
            var text = string.Empty;
            TimeSpan time = new TimeSpan(0);
            var isFirstLineDetected = false;
            var isTimeLine = false;

            // A three-state scan: first a cue number, then the first line with a colon and a comma
            // as the time line, then text until a blank line. Lines between the number and the
            // time line are ignored.
            foreach (var l in allLines.Skip(searchIndex))
            {
                if (isFirstLineDetected && string.IsNullOrWhiteSpace(l))
                {
                    // The blank line is not counted in i, so the next call starts on it and skips
                    // it as a non-number.
                    break;
                }

                if (!isFirstLineDetected)
                {
                    if (int.TryParse(l, out var currentItem))
                    {
                        if (lineSequence <= currentItem)
                        {
                            isFirstLineDetected = true;
                        }
                    }
                }
                else if (!isTimeLine)
                {
                    if (l.Contains(':') && l.Contains(','))
                    {
                        isTimeLine = true;

                        // For "00:01:02,500 --> 00:01:04,000" the first token gives 0 h, 1 min, 2
                        // s, 500 ms; the end time is not read.
                        var removeRightSide = l.Split(' ')[0];
                        if (removeRightSide != null)
                        {
                            var parts = removeRightSide.Split(':');
                            var hours = int.Parse(parts[0]);
                            var minutes = int.Parse(parts[1]);
                            var milliSecondInfo = parts[2].Split(",");
                            var seconds = int.Parse(milliSecondInfo[0]);
                            var milliseconds = int.Parse(milliSecondInfo[1]);

                            time = new TimeSpan(0, hours, minutes, seconds, milliseconds);
                        }
                    }
                }
                else
                {
                    text += l + " ";
                }
                i++;
            }

            // No cue number was found before the end, so the index moves past every line and the
            // caller stops.
            if (!isFirstLineDetected)
            {
                searchIndex = i;
                line = null;
                return false;
            }

            searchIndex = i;

            line = new TranscriptTextLine()
            {
                Index = lineSequence - 1,
                TranscriptLineNumber = lineSequence,
                TranscriptPageNumber = 1,
                TranscriptVideoTime = time,
                Text = text
            };
            return true;
        }
        catch (Exception exc)
        {
            status.Exceptions.AddImportExceptions(exc, this);
            searchIndex++;
            line = null;
            return false;
        }
    }

}
