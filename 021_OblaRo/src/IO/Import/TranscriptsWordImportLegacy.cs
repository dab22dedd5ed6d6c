/*
 * Loads transcript lines from a Word document in one of two layouts. LoadLines holds a reference
 * on the document while it reads, then looks for three header markers in the first twelve
 * paragraphs to pick a layout. The timecoded layout gathers paragraphs into timed lines and then
 * strips repeated speaker captions. Otherwise each paragraph goes through TryParse on its own.
 * TryParse flattens tabs and line breaks and collapses spaces before the base parser runs.
 */
using OblaRo.Collections;
using OblaRo.Media;
using OblaRo.Models;
using OblaRo.Threading;
using OblaRo.Transcripts;
using System;
using System.Collections.Generic;
using System.Linq;

namespace OblaRo.IO.Import;

public class TranscriptsWordImportLegacy : TranscriptsTextImportLegacy
{
    public TranscriptsWordImportLegacy(string path, IImportContext importContext) : base(path, importContext)
    {
    }

    public TranscriptsWordImportLegacy(string path, Notebook addToNotebook, IImportContext importContext)
        : base(path, addToNotebook, importContext)
    {
    }

    public override IReadOnlyArray<TranscriptTextLine> LoadLines(IExecutionStatus status)
    {
        var doc = ImportContext.MediaProvider.GetWordDocument(Path);
        // The reference is released when LoadLines returns, so it also covers the layout check and
        // both loaders.
        using var _ = doc.HoldReference(status.CancellationToken);

        if (IsJusticePremierTranscript(doc, status))
        {
            return LoadLines_JusticePremier(doc, status);
        }

        return LoadLinesFromParagraphs(doc, status);
    }

    protected override bool TryParse(string line, out TranscriptTextLine parsed)
    {
        // Strip some control characters that often show up in Word docs and change line parsing.
        foreach (var found in new[] { '\t', '\r', '\n' })
        {
            line = line.Replace(found, ' ');
        }

        // One Replace pass is not enough: three spaces become two, so the loop repeats until no
        // double space is left.
        while (line.Contains("  ", StringComparison.Ordinal))
        {
            line = line.Replace("  ", " ");
        }

        return base.TryParse(line, out parsed);
    }

    private IReadOnlyArray<TranscriptTextLine> LoadLinesFromParagraphs(IWordDocument doc, IExecutionStatus status)
    {
        List<TranscriptTextLine> lines = new();

        var paragraphs = doc.GetParagraphs(status);
        int index = 0;

        foreach (var p in paragraphs)
        {
            if (TryParse(p.Text, out var line))
            {
                // Index counts only paragraphs that parsed, so skipped paragraphs leave no gaps in
                // the numbering.
                line.Index = index;
                lines.Add(line);
                index++;
            }
        }

        return lines.AsReadOnlyArray();
    }

    private IReadOnlyArray<TranscriptTextLine> LoadLines_JusticePremier(IWordDocument doc, IExecutionStatus status)
    {
        List<TranscriptTextLine> lines = new();

        var paragraphs = doc.GetParagraphs(status);
        var index = 0;
        while (TryGetNextLine_JusticePremier(paragraphs, ref index, out var line, status))
        {
            status.ThrowIfCancellationRequested();
            lines.Add(line);
            line.TranscriptPageNumber = 1;
            // The line number is the count after the add, so numbering starts at 1 and every line
            // is put on page 1.
            line.TranscriptLineNumber = lines.Count;
            status.SetPercentComplete(index, paragraphs.Count);
        }
        CleanSpeakerCaptions_JusticePremier(lines);
        return lines.AsReadOnlyArray();
    }

    private void CleanSpeakerCaptions_JusticePremier(IReadOnlyList<TranscriptTextLine> lines)
    {
        // The loop runs backward so each line is compared with the previous line's unmodified
        // text. In a run of three lines with the same caption, the second and third lose their
        // caption and the first keeps it.
        for (int i = lines.Count - 1; i > 0; i--)
        {
            var prev = lines[i - 1];
            var line = lines[i];

            if (TranscriptToolkit.TryGetSpeakerCaption(prev.Text, out var prevCaption) &&
                TranscriptToolkit.TryGetSpeakerCaption(line.Text, out var lineCaption) &&
                prevCaption.Equals(lineCaption, StringComparison.OrdinalIgnoreCase))
            {
                // The first lineCaption.Length characters are dropped and the rest is trimmed.
                line.Text = line.Text.Substring(lineCaption.Length).Trim();
            }
        }
    }

    private bool TryGetNextLine_JusticePremier(IReadOnlyList<IWordDocumentParagraph> paragraphs, ref int searchIndex, out TranscriptTextLine line, IExecutionStatus status)
    {
        // When searchIndex reaches the last paragraph the search stops, so that paragraph never
        // begins a line.
        if (searchIndex >= paragraphs.Count - 1)
        {
            line = null;
            return false;
        }

        try
        {
            var text = paragraphs[searchIndex].Text;

            TimeSpan? time = null;
            string lineText = string.Empty;
            bool foundLine = false;

            foreach (var p in paragraphs.Skip(searchIndex))
            {
                // SearchIndex moves past each paragraph it examines, so after the break it points
                // just past the timecode paragraph.
                searchIndex++;
                text = p.Text;

                // A timecode paragraph contains ':', '[' and '/'. The text after the first '/' is
                // split on ':'. For example "/ 01:02:03]" gives 1h 2m 3s, and "/ 02:03]" gives 0h
                // 2m 3s.
                if (text.Contains(':') && text.Contains('[') && text.Contains('/'))
                {
                    foundLine = true;

                    var h = 0; var m = 0; var s = 0;
                    var parts = text.Split('/')[1].Trim().Split(':');

                    if (parts.Length == 3)
                    {
                        h = int.Parse(parts[0]);
                        m = int.Parse(parts[1]);
                        s = int.Parse(parts[2].Trim(']'));
                    }
                    else
                    {
                        m = int.Parse(parts[0]);
                        s = int.Parse(parts[1].Trim(']'));
                    }

                    time = new TimeSpan(h, m, s);
                    break;
                }
            }

            if (!foundLine)
            {
                line = null;
                return false;
            }

            // Text paragraphs are joined with trailing spaces up to the next blank one. The blank
            // paragraph is also consumed.
            foreach (var p in paragraphs.Skip(searchIndex))
            {
                searchIndex++;
                text = p.Text;

                // a blank line indicates new time code, we're done
                if (string.IsNullOrWhiteSpace(text))
                {
                    break;
                }

                lineText += text + " ";
            }

            line = new TranscriptTextLine
            {
                Text = lineText,
                TranscriptVideoTime = time
            };
            return true;
        }
        catch (Exception exc)
        {
            // Returning false here ends the caller's loop, so no paragraphs after the failing one
            // are read.
            status.Exceptions.AddImportExceptions(exc, this);
            searchIndex++;
            line = null;
            return false;
        }
    }

    private bool IsJusticePremierTranscript(IWordDocument doc, IExecutionStatus status)
    {
        var paragraphs = doc.GetParagraphs(status);

        string[] keyLines =
        {
            "Evidence Title:",
            "Last edited by",
            "This transcript starts at"
        };

        // This counts matches rather than distinct markers. The result is true only when the
        // matches in the first twelve paragraphs total exactly three.
        var foundCount = 0;
        foreach (string found in keyLines)
        {
            foreach (var p in paragraphs.Take(12))
            {
                if (p.Text.StartsWith(found))
                {
                    foundCount++;
                }
            }
        }

        return foundCount == keyLines.Length;
    }
}
