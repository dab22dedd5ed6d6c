using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using OblaRo.Collections;
using OblaRo.Data;
using OblaRo.Extensions;
using OblaRo.IO;
using OblaRo.Logging;
using OblaRo.Models;
using OblaRo.Threading;

namespace OblaRo.IO.Import;

/// <summary>
/// Provides an import for a media names data file.
/// </summary>
public class NamesTextImport : TextImport<DelimitedTextLine>
{
    /// <summary>
    /// Records renamed line by line are collected here and written in one update in OnComplete.
    /// </summary>
    private List<IMediaRecord> RenamedMedia { get; } = [];

    public NamesTextImport(string path, IImportContext importContext)
         : base(path, importContext)
    { }

    /// <inheritdoc />
    protected override async Task OnComplete(IExecutionStatus status)
    {
        try
        {
            // With no renamed records the repository is not called. The finally block still runs.
            if (RenamedMedia.Count == 0)
            {
                return;
            }

            await ImportContext.Repository.Write(
                w => w.Update(RenamedMedia.AsReadOnlyArray()));
        }
        finally
        {
            // Cleared even when the write throws, so a later completion never resends stale
            // records.
            RenamedMedia.Clear();
        }
    }

    /// <inheritdoc />
    protected override async Task ImportLine(
        DelimitedTextLine line, IExecutionStatus status)
    {
        // Skip/trim the line as/if needed.
        if (line.IsEmpty)
        {
            return;
        }

        // Evaluate the media Bates number itself.
        string barcode = BarcodeHelper.CleanBarcode(
            line.Tokens.FirstOrDefault(), true, false);
        // A line whose first token cleans to blank is skipped silently, not reported as an error.
        if (string.IsNullOrWhiteSpace(barcode))
        {
            return;
        }

        // Evaluate the media description/name.
        string title = line.Tokens
            .Skip(1)
            .Take(1)
            .FirstOrDefault() ?? string.Empty;

        // Find the media record corresponding to this Bates number in the database. Because the
        // applicaion may not validated against unique media names, we allow the possibility for
        // more than one match here. Each and every match is updated with the new media x name.
        var media = (await ImportContext.Repository.Read(
            r => r.FindByMediaId(barcode, null, status.CancellationToken)))
            .ToReadOnlyWhereOfType<IMediaRecord>();
        // An unmatched Bates number throws with the line number, and no record is renamed for that
        // line.
        if (media.Count == 0)
        {
            throw new TextImportException(
                "No media found with ID = '" + barcode + "'",
                line.LineNumber, this);
        }
        foreach (var i in media)
        {
            // With only one token, title is the empty string, so each matching record's name is
            // cleared.
            i.Name = title;
            RenamedMedia.Add(i);
        }
    }
}
