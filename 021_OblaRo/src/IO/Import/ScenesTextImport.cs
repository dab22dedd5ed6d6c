/*
 * Imports scenes from a tagged text file. Each line is either a media barcode, looked up among the
 * media loaded in OnLinesLoaded, or a page-and-line range, which becomes a new Designation built
 * from the current transcript. Both kinds collect in SceneMedia, which GetImportedRecords returns
 * for the current batch. Before each commit, FindUniqueIdAndName works out the script ID and name
 * and gets a status from the import context. GetCurrentParent uses that status to rename existing
 * scripts with the same ID, either as backups or for deletion once the commit is done. CreateChild
 * carries settings over from the replaced scenes to matching new ones.
 */
using OblaRo.Collections;
using OblaRo.Commands;
using OblaRo.Comparers;
using OblaRo.Data;
using OblaRo.Extensions;
using OblaRo.Models;
using OblaRo.Threading;
using OblaRo.Transcripts;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace OblaRo.IO.Import;

public class ScenesTextImport<TScript, TScene> : TaggedTextImport<TScript, TScene>
    where TScript : ScriptBase<TScript, TScene>
    where TScene : class, ISceneRecord
{
    public ScenesTextImport(string path, IImportContext importContext)
        : this(path, null, null, importContext) { }

    public ScenesTextImport(string path, TScript parent, IImportContext importContext)
        : this(path, parent, null, importContext){ }

    /// <summary>
    /// A null addToNotebook makes OnComplete skip adding the imported scripts to a notebook.
    /// </summary>
    public ScenesTextImport(
        string path, TScript parent, Notebook addToNotebook, IImportContext importContext)
        : base(path, parent, importContext)
    {
        AddToNotebook = addToNotebook;
    }

    /// <summary>
    /// Every parent saved by GetCurrentParent collects here for the whole import;
    /// OnChangesCommitted does not clear it, unlike the batch lists below.
    /// </summary>
    public List<TScript> Imported { get; } = [];

    private List<IMediaRecord> SceneMedia { get; } = [];

    private List<Designation> CreatedDesignations { get; } = [];

    /// <summary>
    /// Filled by FindReplacedMedia with each replaced script's scenes; CreateChild removes entries
    /// as it matches them, and OnChangesCommitted clears the map after each batch.
    /// </summary>
    private Dictionary<string, List<TScene>> ReplacedScenesByOriginalParentId { get; } =
        new Dictionary<string, List<TScene>>();

    /// <summary>
    /// Set by FindUniqueIdAndName, then read by GetCurrentParent and SaveChanges.
    /// </summary>
    private IdImportStatus IdImportStatus { get; set; }

    private IReadOnlyArray<IMediaRecord> AllMedia { get; set; }

    /// <summary>
    /// Set only when existing records are renamed with the "_previous" suffix;
    /// DeleteReplacedRecords deletes them and resets this to null.
    /// </summary>
    private IReadOnlyArray<IL1Media> ReplacedMediaToDelete { get; set; }

    private Notebook AddToNotebook { get; }

    private string CurrentUniqueParentId { get; set; }

    private string CurrentUniqueParentName { get; set; }

    /// <summary>
    /// The read-write repository is opened only when a notebook was given and at least one script
    /// was imported.
    /// </summary>
    protected override async Task OnComplete(IExecutionStatus status)
    {
        await base.OnComplete(status);

        if (AddToNotebook != null && Imported.Count > 0)
        {
            var records = ReadOnlyArray.AsReadOnlyArray(Imported);

            using var repo = await ImportContext.Repository.OpenReadWrite();

            await repo.InsertNotebooks(records, AddToNotebook);

            await repo.CommitChanges();
        }
    }

    /// <summary>
    /// Pending lines are committed before the media ID moves on, so each media ID's scenes are
    /// saved as a batch of their own.
    /// </summary>
    protected override async Task OnMediaIdChanging(IExecutionStatus status)
    {
        await base.OnMediaIdChanging(status);

        await CommitChanges(status);
    }

    protected override async Task OnMediaIdChanged(IExecutionStatus status)
    {
        // Cleared so CreateParent cannot reuse the previous ID and name before FindUniqueIdAndName
        // sets new ones.
        CurrentUniqueParentId = null;
        CurrentUniqueParentName = null;

        await base.OnMediaIdChanged(status);
    }

    protected override async Task<IReadOnlyArray<TaggedImportLine>> OnLinesLoaded(
        IReadOnlyArray<TaggedImportLine> lines, IExecutionStatus status)
    {
        lines = await base.OnLinesLoaded(lines, status);

        // Media are loaded only for MediaScript; for other script types AllMedia stays null, so
        // any barcode line fails in ImportLine with "Media not found".
        if (typeof(TScript) == typeof(MediaScript))
        {
            var mediaIds = new List<MediaId>();

            foreach (var line in lines)
            {
                var trimmed = line.Text?.Trim();

                // Uses the same checks as ImportLine, so the loaded set covers exactly the barcode
                // lines that ImportLine will look up.
                if (BarcodeHelper.IsValidBarcode(trimmed, 1, 4) &&
                    MediaId.TryParse(trimmed, out var mediaId))
                {
                    mediaIds.Add(mediaId);
                }
            }

            if (mediaIds.Count > 0)
            {
                using var repo = await ImportContext.Repository.OpenRead();

                var foundMedia =
                    await repo.FindByMediaId(mediaIds.AsReadOnlyArray(),
                            token: status.CancellationToken);

                var l1Items = foundMedia.OfType<IL1Media>().ToReadOnly();

                if (l1Items.Count > 0)
                {
                    // Children are loaded so that ImportLine can put a level-1 record's first
                    // child in its place.
                    await repo.LoadChildren(l1Items, status.CancellationToken);
                }

                // AllMedia is replaced only when at least one line parsed as a media ID.
                AllMedia = foundMedia;
            }
        }

        return lines;
    }

    protected override Task ImportLine(TaggedImportLine line, IExecutionStatus status)
    {
        return TaskHelper.InvokeAndReturnAsTask(() =>
        {
            if (line.IsEmpty)
            {
                return;
            }

            // A line that is not a barcode becomes a page-and-line range if it has any digit;
            // lines with no digits are skipped without error.
            var trimmed = line.Text?.Trim();

            if (!BarcodeHelper.IsValidBarcode(trimmed, 1, 4))
            {
                if (line.Text is not null && line.Text.Any(char.IsDigit))
                {
                    ImportDesignationLine(line, status.CancellationToken);
                }

                return;
            }

            // Text that passes the barcode check but does not parse as a MediaId is an error, not
            // a skipped line.
            if (!MediaId.TryParse(trimmed, out var mediaId))
            {
                throw new TextImportException(
                    "Unable to parse media ID.", line.LineNumber, this);
            }

            var found = AllMedia?.FirstOrDefault(
                m => BarcodeComparer.Default.Equals(m.Barcode, trimmed));

            // A level-1 record with children is replaced by its first child that is an
            // IMediaRecord; if no child is, the level-1 record is kept.
            if (found is IL1Media foundL1 && foundL1.Children.Count > 0)
            {
                found = foundL1.Children.OfType<IMediaRecord>().FirstOrDefault() ?? found;
            }

            if (found is null)
            {
                throw new TextImportException(
                    "Media not found: " + trimmed, line.LineNumber, this);
            }

            SceneMedia.Add(found);
        });
    }

    protected void ImportDesignationLine(TaggedImportLine line, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();

        if (!PageLineRange.TryParse(line.Text, out var limits))
        {
            throw new TextImportException("Unknown start and/or stop page and line.", line.LineNumber, this);
        }

        // A transcript must already be current when a range line is reached.
        var deposition = CurrentDeposition ?? throw new
            TextImportException("No transcript specified.", line.LineNumber, this);

        // On success, lines holds only the requested range and segments holds the video segments
        // that range covers.
        if (!TryGetTranscriptLines(
            deposition, limits, out var lines, out var segments))
        {
            throw new TextImportException("Invalid start and/or stop page and line.", line.LineNumber, this);
        }

        // One designation is made per segment; a range spanning videos 3 and 4 yields two, each
        // running from that video's first to its last line within the range.
        foreach (var s in segments)
        {
            var beginLine = lines.FirstOrDefault(l => l.VideoId == s.Limit.SegmentBarcodeId);
            var endLine = lines.LastOrDefault(l => l.VideoId == s.Limit.SegmentBarcodeId);

            if (beginLine == null || endLine == null)
            {
                throw new TextImportException("Unknown video segment.", line.LineNumber, this);
            }

            var beginIndex = lines.FindLineIndex(beginLine.PageLine);
            // With begin index 10 and end index 14 the count is 14 - 10 + 1 = 5; both indices
            // refer to the narrowed lines.
            var lineCount = lines.FindLineIndex(endLine.PageLine) - beginIndex + 1;

            var maxLineTime = lines.ToReadOnly().Skip(beginIndex).Take(lineCount).Max(l => l.Duration);

            var startTime = beginLine.VideoRange.Begin;
            var stopTime = endLine.VideoRange.End;

            // For synced segments the segment's range is shifted to start at zero, so a range of
            // 120s to 300s becomes 0s to 180s, and both times are constrained to it.
            if (MediaRecord.IsTranscriptSynced(s))
            {
                var segmentOffset = s.TimeRange.Offset(s.TimeRange.Begin.Negate());

                startTime = startTime.Constrain(segmentOffset);
                stopTime = stopTime.Constrain(segmentOffset);
            }

            var d = ImportContext.Repository.CreateRecord<Designation>();

            d.Parent = s;

            var limit = d.CreateLimit();

            limit.FirstPageLine = beginLine.PageLine;
            limit.LastPageLine = endLine.PageLine;
            limit.StartTime = startTime;
            limit.StopTime = stopTime;
            limit.SegmentBarcodeId = beginLine.VideoId;
            // Falls back to highlighter 1 when no highlighter is current.
            limit.HighlighterId = CurrentHighlighter?.Id ?? 1;
            limit.MaxLineTime = maxLineTime.TotalSeconds;

            d.Limit = limit;
            d.SetDefaultName();

            // The designation becomes a scene attachment through SceneMedia; CreatedDesignations
            // lets SaveRecords and SaveChanges store it and its limit.
            SceneMedia.Add(d);
            CreatedDesignations.Add(d);
        }
    }

    /// <summary>
    /// When the parent replaces an earlier script, the new scene takes attributes and wait time
    /// from a matching old scene. Among designations on an equivalent segment, an exact page-line
    /// range wins; otherwise one sharing the first or last page-line is used. For an old range
    /// 5:1-5:20 and a new 5:1-6:3, only the begin time and start tuning are copied, not the
    /// designation attributes.
    /// </summary>
    protected override TScene CreateChild(IMediaRecord attachment, TScript parent)
    {
        var record = base.CreateChild(attachment, parent);

        record.SetDefaults(ImportContext.FileManager.AppSettings);

        if (ReplacedScenesByOriginalParentId.TryGetValue(parent.Id, out var replaced))
        {
            TScene existing = null;

            if (attachment is Designation d)
            {
                var query = replaced.Where(
                    s => (s.Attachment as Designation)?.Parent?.IsEquivalent(d.Parent) ?? false);

                var bestMatch = query.FirstOrDefault(
                    s => ((Designation)s.Attachment)?.Limit?.PageLineRange == d.Limit?.PageLineRange)
                    ?? query.FirstOrDefault(
                        s => ((Designation)s.Attachment)?.Limit?.FirstPgLn == d.Limit?.FirstPgLn ||
                            ((Designation)s.Attachment)?.Limit?.LastPgLn == d.Limit?.LastPgLn);

                if (bestMatch != null)
                {
                    existing = bestMatch;

                    var sourceDesignation = (Designation)bestMatch.Attachment;

                    if (sourceDesignation?.Limit != null)
                    {
                        if (sourceDesignation.Limit.PageLineRange ==
                            d.Limit.PageLineRange)
                        {
                            sourceDesignation.Attributes?.CopyTo(d.Attributes);
                        }

                        var timeRange = sourceDesignation.TimeRange;

                        if (sourceDesignation.Limit.FirstPgLn == d.Limit.FirstPgLn)
                        {
                            d.Limit.SetBeginTime(
                                timeRange.Begin, sourceDesignation.Limit.IsStartTuned);
                        }

                        if (sourceDesignation.Limit.LastPgLn == d.Limit.LastPgLn)
                        {
                            d.Limit.SetEndTime(
                                timeRange.End, sourceDesignation.Limit.IsStopTuned);
                        }
                    }

                    // Runs after both copies, so a time taken from the old designation is checked
                    // together with the other end of the new range.
                    d.CorrectTimeRangeIfInvalid();

                    // Links are cloned, so the new designation does not share child records with
                    // the one being replaced.
                    if (sourceDesignation.ChildCount > 0)
                    {
                        var links = ReadOnlyArray.ToReadOnly(
                            sourceDesignation.Children.Select(i => i.Clone(true, true)));

                        d.Children.SetItems(links);
                    }
                }
            }
            else
            {
                existing = replaced.FirstOrDefault(
                    i => attachment.IsEquivalent(i.Attachment));
            }

            if (existing != null)
            {
                // Removing the match keeps a later new scene from claiming the same old scene.
                replaced.Remove(existing);

                existing.Attributes?.CopyTo(record.GetAttributes());

                record.WaitSeconds = existing.WaitSeconds;
            }
        }

        return record;
    }

    /// <summary>
    /// Uses the ID and name set by FindUniqueIdAndName; both are null after OnMediaIdChanged until
    /// it runs again.
    /// </summary>
    protected override TScript CreateParent()
    {
        var parent = ImportContext.Repository.CreateRecord<TScript>();

        parent.Id = CurrentUniqueParentId;
        parent.Name = CurrentUniqueParentName;

        return parent;
    }

    protected override async Task<TScript> GetCurrentParent(
        IRepositoryReadWriteContext repo, CancellationToken token)
    {
        var parent = CreateParent();

        // Only when the original ID is kept can existing records clash with it. They are renamed
        // to an available ID built on "_backup", and kept, or on "_previous", and queued for
        // deletion. Renaming happens before the new parent is saved under that ID.
        if (IdImportStatus.HasFlag(IdImportStatus.Flag_UsingOriginalId))
        {
            var existing = await FindReplacedMedia(parent.Id, repo, token);

            if (IdImportStatus.HasFlag(IdImportStatus.Flag_CreateBackup))
            {
                foreach (var record in existing)
                {
                    var id = await BarcodeHelper.GetFirstAvailableId(record.Id + "_backup", repo);

                    record.Id = id;

                    await repo.Update(record);
                }
            }
            else if (existing.Count > 0)
            {
                foreach (var record in existing)
                {
                    var id = await BarcodeHelper.GetFirstAvailableId(record.Id + "_previous", repo);

                    record.Id = id;

                    await repo.Update(record);
                }

                ReplacedMediaToDelete = existing;
            }
        }

        await repo.Save(parent);

        Imported.Add(parent);

        return parent;
    }

    /// <summary>
    /// Returns every level-1 record found with the ID, so GetCurrentParent renames all of them.
    /// Only records of type TScript get their children loaded and their scenes stored for
    /// CreateChild. Their designations get children loaded so CreateChild can clone the links.
    /// </summary>
    private async Task<IReadOnlyArray<IL1Media>> FindReplacedMedia(
        string id, IRepositoryReadContext repo, CancellationToken token)
    {
        var media = await repo.FindByMediaId(id, token: token);

        var l1Items = ReadOnlyArray.ToReadOnlyWhereOfType<IL1Media>(media);

        var scripts = ReadOnlyArray.ToReadOnlyWhereOfType<TScript>(l1Items);

        await repo.LoadChildren(scripts, token);

        var deleteStack = new List<Designation>();

        foreach (var m in scripts)
        {
            deleteStack.AddRange(
                m.Children.Select(i => i.Attachment).OfType<Designation>());

            // Dictionary.Add throws if the same script ID is added twice before OnChangesCommitted
            // clears the map.
            ReplacedScenesByOriginalParentId.Add(
                m.Id, m.Children.ToList());
        }

        await repo.LoadChildren(deleteStack, token);

        return l1Items;
    }

    /// <summary>
    /// Supplies the ID, name and status that CreateParent, GetCurrentParent and SaveChanges read.
    /// </summary>
    protected override Task OnChangesCommitting() => FindUniqueIdAndName();

    protected override async Task OnChangesCommitted()
    {
        // Replaced records are deleted only after the new script's changes are committed; Imported
        // is kept for OnComplete.
        await DeleteReplacedRecords();

        SceneMedia.Clear();
        CreatedDesignations.Clear();
        ReplacedScenesByOriginalParentId.Clear();

        await base.OnChangesCommitted();
    }

    /// <summary>
    /// For "AB-12 - Opening scenes" the split gives AB-12, -, Opening and scenes, so the ID is
    /// "AB-12" and the name is "Opening scenes" once the leading "- " is trimmed. A single token
    /// keeps the name null.
    /// </summary>
    private async Task FindUniqueIdAndName()
    {
        var id = CurrentMediaId;
        string name = null;

        var splitId = id.Split(
            [' '], StringSplitOptions.RemoveEmptyEntries);

        if (splitId.Length > 1)
        {
            id = splitId[0].TrimEnd([' ', '-', '_']);
            name = string.Join(" ", splitId.Skip(1))
                .TrimStart([' ', '-', '_']);
        }

        // verify that the id is unique

        var dummy = ImportContext.Repository.CreateRecord<TScript>();

        dummy.Id = id;
        dummy.Name = name;

        // The context may edit the dummy; its ID and name are taken only when the UsingUpdatedId
        // flag is set, and DoNotImport stops the whole import.
        var importStatus = await ImportContext.ConfirmId(dummy);

        if (importStatus.HasFlag(IdImportStatus.Flag_DoNotImport))
        {
            throw new OperationCanceledException("Import cancelled.");
        }

        if (importStatus.HasFlag(IdImportStatus.Flag_UsingUpdatedId))
        {
            id = dummy.Id;
            name = dummy.Name;
        }

        IdImportStatus = importStatus;

        CurrentUniqueParentId = id;
        CurrentUniqueParentName = name;
    }


    /// <summary>
    /// Deletion runs without a confirmation prompt; the field is reset even when nothing was
    /// queued, so a later batch cannot delete the same records twice.
    /// </summary>
    private async Task DeleteReplacedRecords()
    {
        var toDelete = ReplacedMediaToDelete;

        if (toDelete?.Count > 0)
        {
            var parameter = new DeleteRecordsCommandParameter
            {
                Records = toDelete, 
                SuppressConfirmationPrompt = true
            };

            await ImportContext.CommandManager.Commands.DeleteRecords.Execute(parameter);
        }

        ReplacedMediaToDelete = null;
    }

    /// <summary>
    /// When the original ID is kept, the children of every script imported so far are also saved,
    /// along with the created designations, their limits and any children.
    /// </summary>
    protected override async Task SaveChanges(
        IRepositoryReadWriteContext repo, IExecutionStatus status)
    {
        await base.SaveChanges(repo, status);

        if (IdImportStatus.HasFlag(IdImportStatus.Flag_UsingOriginalId))
        {
            var records = new List<IRecord>();

            foreach (var f in Imported)
            {
                records.AddRange(f.Children);
            }

            foreach (var d in CreatedDesignations)
            {
                records.Add(d);
                records.Add(d.Limit);

                if (d.HasChildren)
                {
                    records.AddRange(d.Children);
                }
            }

            await repo.Save(records.AsReadOnlyArray());
        }
    }

    /// <summary>
    /// Designations not yet in their segment's children get a display order and barcode ID of 0,
    /// are appended and inserted with their limits. Each parent segment is updated only once.
    /// </summary>
    protected override async Task SaveRecords(
        IRepositoryReadWriteContext repo, IExecutionStatus status)
    {
        if (CreatedDesignations.Count > 0)
        {
            var insert = new List<IRecord>();
            var update = new List<DepositionSegment>();

            foreach (var d in CreatedDesignations)
            {
                if (!d.Parent.Children.Contains(d))
                {
                    d.DisplayOrder = 0;
                    d.BarcodeId = 0;

                    d.Parent.Children.Add(d);

                    insert.Add(d);
                    insert.Add(d.Limit);

                    if (!update.Contains(d.Parent))
                    {
                        update.Add(d.Parent);
                    }
                }
            }

            await repo.Insert(insert.AsReadOnlyArray());
            await repo.Update(update.AsReadOnlyArray());
        }
    }

    /// <summary>
    /// Returns false if the deposition has no transcript lines or if the begin index is negative.
    /// It also returns false if the count is not positive: begin 40 and end 39 give 39 - 40 + 1 =
    /// 0. Succeeds only if some lines remain and each distinct video ID in them has a segment;
    /// segments are ordered by segment barcode ID.
    /// </summary>
    protected bool TryGetTranscriptLines(Deposition deposition, PageLineRange range,
        out IReadOnlyArray<TranscriptLine> lines, out IReadOnlyArray<DepositionSegment> segments)
    {
        lines = ReadOnlyArray<TranscriptLine>.Empty;
        segments = ReadOnlyArray<DepositionSegment>.Empty;

        if (!deposition.TryGetTranscriptLines(out lines))
        {
            return false;
        }

        var beginIndex = lines.FindLineIndex(range.Begin);
        var lineCount = lines.FindLineIndex(range.End) - beginIndex + 1;

        if (beginIndex < 0 || lineCount <= 0)
        {
            return false;
        }

        lines = lines
            .Skip(beginIndex)
            .Take(lineCount)
            .ToReadOnly();

        var lineVideoIds = lines.SelectDistinctToArray(l => l.VideoId);

        segments = deposition.Children.ReadOnly
            .Where(s => lineVideoIds.Contains(s.Limit.SegmentBarcodeId))
            .OrderBy(s => s.Limit.SegmentBarcodeId)
            .ToReadOnly();

        return lines.Count > 0 && segments.Count == lineVideoIds.Length;
    }

    /// <summary>
    /// Returns the scene media gathered for the current batch, in the order the lines added them.
    /// </summary>
    protected override Task<IReadOnlyArray<IMediaRecord>> GetImportedRecords(
        IRepositoryReadContext repo, IExecutionStatus status)
    {
        status.PercentComplete = 1f;

        return Task.FromResult(
            ReadOnlyArray.ToReadOnly((IEnumerable<IMediaRecord>)SceneMedia));
    }
}
