/*
 * Saves edited case records in one read-write repository session, where non-phantom records are
 * updated, clips that still carry a default name get it refreshed, and the depositions'
 * transcripts are updated before a single commit. After that session is disposed, each
 * deposition's transcript file is rewritten so its date, time, deponent name, media ID and
 * non-deposition flag match the record. A file is saved only when at least one of those fields
 * differs.
 */
using OblaRo.Models;
using OblaRo.Transcripts;
using OblaRo.Collections;

namespace OblaRo.Services;

[ServiceRegistration(CreationPolicy.Singleton, typeof(IRecordEditSaver))]
public class RecordEditSaver : IRecordEditSaver
{
    private readonly ITranscriptToolkit _transcriptToolkit;

    public RecordEditSaver(ITranscriptToolkit transcriptToolkit)
    {
        _transcriptToolkit = transcriptToolkit;
    }

    public async Task<IReadOnlyArray<ICaseRecord>> SaveEdited(
        IReadOnlyArray<ICaseRecord> records, ICaseContext caseContext)
    {
        // Phantom records are dropped before anything is written; when none remain, the empty list
        // returns without opening the repository.
        var updated = records.Where(r => !r.IsPhantom).ToReadOnly();
        if (updated.Count == 0) return updated;

        using (var repo = await caseContext.Repository.OpenReadWrite())
        {
            await repo.Update(updated);
            await RefreshDefaultClipNames(updated, repo);

            var transcripts = updated.OfType<Deposition>()
                .Select(d => d.Transcript).WhereNotNull().ToReadOnly();
            await repo.Update(transcripts);

            await repo.CommitChanges();
        }

        // This runs after the repository is disposed, so a failure while rewriting a transcript
        // file cannot undo the committed save.
        UpdateTranscriptFiles(updated.OfType<Deposition>(), _transcriptToolkit);
        return updated;
    }

    // A clip of an edited audiovisual record that still carries its default name gets
    // that default name refreshed; a clip with a custom name is left alone.
    internal static async Task RefreshDefaultClipNames(
        IReadOnlyArray<ICaseRecord> updated, IRepositoryReadWriteContext repo)
    {
        foreach (var av in updated.OfType<IAudiovisualRecord>())
        {
            var updates = new List<IRecord>();
            await av.LoadChildren(repo);

            foreach (var segment in av.Children.Cast<ISegmentRecord>())
            {
                await segment.LoadChildren(repo);

                foreach (var clip in segment.Children.Cast<IClipRecord>())
                {
                    // A clip is queued only when both calls return true, and all queued clips of
                    // one audiovisual record go out in a single Update.
                    if (clip.HasDefaultName() && clip.SetDefaultName())
                        updates.Add(clip);
                }
            }

            if (updates.Count > 0) await repo.Update(updates.AsReadOnlyArray());
        }
    }

    internal static void UpdateTranscriptFiles(IEnumerable<Deposition> depositions, ITranscriptToolkit transcriptToolkit)
    {
        foreach (var depo in depositions)
        {
            try
            {
                if (depo.Transcript is null) continue;
                if (!transcriptToolkit.TryLoadTranscriptDto(depo, out var dto, doNotCopyToRecords: true)) continue;
                // The list pattern matches only a DTO with exactly one deposition entry; a file
                // with zero or several entries is left unchanged.
                if (dto.Depositions is not [{ } depositionDto]) continue;
                if (!TryApplyTranscriptInfo(depositionDto, depo)) continue;
                transcriptToolkit.SaveTranscriptDto(dto, depo.Transcript);
            }
            catch (Exception ex)
            {
                // Exceptions are caught per deposition, so one bad transcript file does not stop
                // the rest.
                Log.Handle(ex);
            }
        }
    }

    internal static bool TryApplyTranscriptInfo(Dto.DepositionDto dto, Deposition depo)
    {
        var isChanged = false;
        if (depo.Transcript is not Transcript depoTranscript) return false;
        var splitName = TranscriptToolkit.SplitToFirstLastName(depoTranscript.Deponent, true);
        // The non-short-circuiting |= makes every Assign run, so each field is brought up to date
        // even after an earlier one changed.
        isChanged |= Assign(dto.Date, depoTranscript.Date.ToTranscriptDateString(), v => dto.Date = v);
        isChanged |= Assign(dto.Time, depoTranscript.Date.ToTranscriptTimeString(), v => dto.Time = v);
        isChanged |= Assign(dto.DepoFirstName, splitName[0], v => dto.DepoFirstName = v);
        isChanged |= Assign(dto.DepoLastName, splitName[1], v => dto.DepoLastName = v);
        isChanged |= Assign(dto.MediaId, depo.Id, v => dto.MediaId = v);
        // Missing attributes count as false here.
        isChanged |= Assign(dto.IsNonDepoTranscript, (depo.Attributes?.IsNonDepoTranscript == true).ToYesNo(), v => dto.IsNonDepoTranscript = v);

        return isChanged;
    }

    private static bool Assign(string? current, string? value, Action<string?> set)
    {
        // With ordinal comparison two nulls count as equal, while a difference only in letter case
        // counts as a change and is written.
        if (string.Equals(current, value, StringComparison.Ordinal)) return false;
        set(value);
        return true;
    }
}
