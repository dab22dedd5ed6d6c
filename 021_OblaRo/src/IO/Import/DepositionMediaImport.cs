using OblaRo.Collections;
using OblaRo.Data;
using OblaRo.Dto;
using OblaRo.Models;
using OblaRo.Threading;

namespace OblaRo.IO.Import;

/// <summary>
/// Creates deposition records from transcript DTOs: each deposition with its transcript, video
/// segments and their limits, and its transcript file. An ID already in use is resolved through
/// <see cref="IImportContext.ConfirmId"/>; a deposition it declines is skipped.
/// </summary>
public class DepositionMediaImport : MediaImportBase<DepositionDto>
{
    public DepositionMediaImport(IReadOnlyArray<DepositionDto> sources, IFileImport file)
        : base(sources, file)
    {
        DisplayName = "Transcripts";
    }

    public override async Task Import(IExecutionStatus status)
    {
        var imported = new List<IMediaRecord>();
        var keys = new List<MediaDatabaseKey>();
        var errors = new List<Exception>();
        int count = 0;

        foreach (var dto in Sources)
        {
            try
            {
                status.ThrowIfCancellationRequested();

                var deposition = ImportContext.Repository.CreateRecord<Deposition>();
                // The lines are sorted by page and line as they are copied.
                dto.CopyTo(deposition, true);
                var sourceMediaId = deposition.MediaId;

                var resolution = await ImportContext.ConfirmId(deposition);
                if (!resolution.HasFlag(IdImportStatus.Flag_Import))
                    continue;

                await Insert(deposition, status.CancellationToken);

                var transcript = deposition.Transcript!;
                var segments = deposition.Children.ReadOnly;
                var saved = TranscriptDto.Create(deposition, segments, ImportContext.FileManager);
                // A new transcript has no file yet to read its lines from: each segment takes them
                // from the imported one with its barcode, keeping its own Id and Filename.
                foreach (var segment in saved.Depositions[0].Segments.Where(s => s.TranscriptLines == null))
                {
                    var (id, filename) = (segment.Id, segment.Filename);
                    dto.Segments?.FirstOrDefault(s => s.Id == id)?.CopyTo(segment);
                    (segment.Id, segment.Filename) = (id, filename);
                }
                ImportContext.TranscriptToolkit.SaveTranscriptDto(saved, transcript);

                imported.Add(deposition);
                keys.Add(new MediaDatabaseKey(deposition.DatabaseId, sourceMediaId));
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                errors.Add(ex);
                status.Exceptions.AddImportExceptions(ex, File);
            }
            finally
            {
                status.SetPercentComplete(++count, Sources.Count);
            }
        }

        ImportedMedia = imported.AsReadOnlyArray();
        ImportedMediaKeys = keys.AsReadOnlyArray();
        Errors = errors.AsReadOnlyArray();
    }

    /// <summary>
    /// Writes the deposition, then the records keyed by it, then the segments' limits, in one
    /// change.
    /// </summary>
    private async Task Insert(Deposition deposition, CancellationToken token)
    {
        var transcript = deposition.Transcript ?? (deposition.Transcript = deposition.CreateTranscript());
        transcript.SetDefaultFilename();
        if (string.IsNullOrWhiteSpace(transcript.Filename))
            transcript.Filename = PathHelper.SanitizeFilename(deposition.Id + ".xml", '_');

        using var repo = await ImportContext.Repository.OpenReadWrite(token);

        await repo.Insert(ReadOnlyArray.AsReadOnlyArrayOf<IRecord>(deposition));

        var segments = deposition.Children.ReadOnly;
        transcript.L1Id = deposition.AutoId;
        foreach (var segment in segments)
        {
            segment.Parent = deposition;
            segment.L1Id = deposition.AutoId;
        }

        await repo.Insert(new IRecord[] { transcript }.Concat(segments).ToReadOnly());
        await repo.Insert(segments.Select(s => s.Limit).WhereNotNull().ToReadOnly<IRecord>());
        await repo.CommitChanges();
    }
}
