/*
 * Drives a tagged text import line by line, tracking the current media ID, highlighter, deposition
 * transcript and segment as tag fields change them, and passing data-bearing lines to ImportLine.
 * The generic subclass turns each group of lines into records, committing whenever the media ID
 * changes and once more when the file ends. Each commit reads the imported media records, creates
 * a new parent record, nests it under the constructor's Parent when that parent accepts it, and
 * adds one child per imported record. Errors on a line or in a commit stage are gathered into the
 * status, while the commit stages rethrow cancellation.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

using OblaRo.Collections;
using OblaRo.Comparers;
using OblaRo.Data;
using OblaRo.Models;
using OblaRo.Threading;

namespace OblaRo.IO.Import;

/// <summary>
/// Represents a tagged text file import where the records being imported use a
/// parent/child hierarchy.
/// </summary>
/// <typeparam name="TParent"></typeparam>
/// <typeparam name="TChild"></typeparam>
public abstract class TaggedTextImport<TParent, TChild> : TaggedTextImport
    where TParent : class, IParentRecord
    where TChild : class, IChildRecord, IRecordWithAttachment
{
    //============================================================================================
    // Constructor

    protected TaggedTextImport(string path, IImportContext importContext)
        : this(path, default, importContext)
    {
    }

    /// <summary>
    /// Parent may be null; each commit's new parent record is then saved on its own rather than
    /// attached under an existing one.
    /// </summary>
    protected TaggedTextImport(string path, TParent? parent, IImportContext importContext)
        : base(path, importContext)
    {
        Parent = parent;
    }

    //============================================================================================
    // Protected Methods

    protected virtual async Task<TParent> GetCurrentParent(IRepositoryReadWriteContext repo,
        CancellationToken token)
    {
        // Creates a new parent record on every call. When the constructor's Parent accepts it, the
        // new record is linked as that parent's child and the siblings' display orders are
        // reassigned and saved. Either way the new record is then saved and returned for the
        // imported children to attach to.
        TParent? currentParent = Parent;
        TParent childParent = CreateParent();

        // The new record must also be an IChildRecord to be nested; Guard.IsNotNull throws
        // otherwise.
        if (currentParent?.CanHaveChild(childParent) == true)
        {
            var childParentAsChild = childParent as IChildRecord;
            Guard.IsNotNull(childParentAsChild);

            childParentAsChild.Parent = currentParent;
            currentParent.Children.Add(childParent);

            // The new record is excluded from this list because it is saved separately below; only
            // the existing siblings whose order may have shifted are updated.
            var updatedSiblings = currentParent.Children.ReassignDisplayOrder()
                .Except(new IRecord[] { childParent })
                .ToReadOnly();

            await repo.Save(currentParent);
            await repo.Update(updatedSiblings);
        }

        await repo.Save(childParent);

        return childParent;
    }

    protected abstract Task<IReadOnlyArray<IMediaRecord>> GetImportedRecords(IRepositoryReadContext txn,
        IExecutionStatus status);

    protected abstract TParent CreateParent();

    /// <summary>
    /// Builds the child through the parent's own CreateChild, requires the result to be a TChild,
    /// and makes the media record its attachment. The child is not added to parent.Children here;
    /// SaveChanges adds the whole batch.
    /// </summary>
    protected virtual TChild CreateChild(IMediaRecord attachment, TParent parent)
    {
        var child = parent.CreateChild() as TChild;
        Guard.IsNotNull(child);

        child.Attachment = attachment;
        child.Parent = parent;

        return child;
    }

    protected virtual Task OnChangesCommitted()
    {
        return Task.CompletedTask;
    }

    protected virtual Task OnChangesCommitting()
    {
        return Task.CompletedTask;
    }

    /// <summary>
    /// Hook that SaveChanges runs inside the read-write session, before the parent and children are
    /// created; the default does nothing.
    /// </summary>
    protected virtual Task SaveRecords(IRepositoryReadWriteContext repo,
        IExecutionStatus status)
    {
        return Task.CompletedTask;
    }

    protected async Task CommitChanges(IExecutionStatus status)
    {
        // A read-only pass first checks whether there is anything to import, so a group with no
        // media records commits nothing, skips both hooks and leaves the status message and
        // percentage as they were.
        using (var r = await ImportContext.Repository.OpenRead())
        {
            var previewRecords = await GetImportedRecords(r, status.ToRange(0.34f));

            if (previewRecords.Count == 0)
            {
                return;
            }
        }

        // Each of the three stages catches its own errors, so a failure in OnChangesCommitting or
        // in saving still lets the later stages run; only OperationCanceledException escapes.
        try
        {
            await OnChangesCommitting();
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            status.Exceptions.AddImportExceptions(ex, this);
        }

        try
        {
            status.Message = "Saving changes...";

            // repo.CommitChanges is reached only if SaveChanges completes; an exception skips it
            // and is recorded instead.
            using (var repo = await ImportContext.Repository.OpenReadWrite())
            {
                await SaveChanges(repo, status.ToRange(0.66f));
                await repo.CommitChanges();
            }
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            status.Exceptions.AddImportExceptions(ex, this);
        }

        try
        {
            await OnChangesCommitted();
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            status.Exceptions.AddImportExceptions(ex, this);
        }

        // Reached even after recorded failures, so the status reports completion whether or not
        // the save succeeded.
        status.Message = string.Empty;
        status.PercentComplete = 1.0f;
    }

    protected virtual async Task SaveChanges(IRepositoryReadWriteContext repo,
        IExecutionStatus status)
    {
        // Records are fetched again inside the read-write session instead of reusing the preview
        // from CommitChanges.
        var importedRecords = await GetImportedRecords(repo, status.ToRange(0.34f));

        if (importedRecords.Count > 0)
        {
            await SaveRecords(repo, status);

            var parent = await GetCurrentParent(repo, status.CancellationToken);
            var newChildren = new List<TChild>();

            foreach (var record in importedRecords)
            {
                var child = CreateChild(record, parent);

                newChildren.Add(child);
            }

            var createdChildren = newChildren.AsReadOnlyArray();

            // The whole batch is appended before display orders are reassigned, so one
            // reassignment covers the new children and the existing siblings together.
            parent.Children.AddRange(createdChildren);

            // Ensure we have valid display orders, updating any other existing children
            // accordingly
            var orderedSiblings = parent.Children.ReassignDisplayOrder();

            await repo.Insert(createdChildren);
            await repo.Save(parent);
            await repo.Update(orderedSiblings);

            status.PercentComplete = 1.0f;
        }
    }

    /// <summary>
    /// A media ID change closes the group of lines read so far by committing it; OnComplete does
    /// the same for the final group.
    /// </summary>
    protected override Task OnMediaIdChanged(IExecutionStatus status) =>
        CommitChanges(status);

    protected override Task OnComplete(IExecutionStatus status) =>
        CommitChanges(status);

    public TParent? Parent { get; }
}

/// <summary>
/// Represents a tagged text file used to import data.
/// </summary>
public abstract class TaggedTextImport : TextImport<TaggedImportLine>, IImport
{
    //============================================================================================
    // Constructor

    protected TaggedTextImport(string path, IImportContext importContext)
        : base(path, importContext)
    {
        // Starts from the file name without extension, so a line whose media ID equals that name
        // does not trigger a commit. For example, with "ABC123.txt" a first line tagged ID=ABC123
        // changes nothing.
        CurrentMediaId = System.IO.Path.GetFileNameWithoutExtension(Filename);
    }

    //============================================================================================
    // Public Methods

    public override async Task Import(IExecutionStatus status)
    {
        // Replaces the base loop. Tag fields are applied in a fixed order (media ID, highlighter,
        // deposition, segment), so a data line is imported with the context its own tags set.
        status.ThrowIfCancellationRequested();

        IReadOnlyArray<TaggedImportLine> lines = LoadLines(status);

        lines = await OnLinesLoaded(lines, status);

        var highlighters = ImportContext.TranscriptToolkit.Highlighters;

        // Starts with the highlighter whose Id is 1, falling back to the toolkit's default when no
        // highlighter has that Id.
        CurrentHighlighter = highlighters.FirstOrDefault(h => h.Id == 1) 
            ?? ImportContext.TranscriptToolkit.DefaultHighlighter;

        foreach (TaggedImportLine line in lines)
        {
            status.ThrowIfCancellationRequested();

            try
            {
                if (line.IsEmpty) continue;

                if (line.HasMediaId)
                {
                    // OnMediaIdChanging still sees the old CurrentMediaId, while OnMediaIdChanged
                    // (which commits in the generic subclass) runs after it has changed. Setting
                    // line.MediaId to null afterwards makes HasMediaId false for this line from
                    // here on.
                    if (line.MediaId != CurrentMediaId)
                    {
                        await OnMediaIdChanging(status);
                        CurrentMediaId = line.MediaId;
                        line.MediaId = null;
                        await OnMediaIdChanged(status);
                    }
                }

                if (line.HasHighlighterId)
                {
                    // An unmatched highlighter value yields null, which is thrown as a
                    // TextImportException, caught below and added to the status. The rest of that
                    // line (deposition, segment, data) is skipped, and CurrentHighlighter stays
                    // null for the following lines.
                    CurrentHighlighter = LoadHighlighter(line, out var highlighterChanged, highlighters);

                    if (CurrentHighlighter is null)
                    {
                        throw new TextImportException("Unknown highlighter ID: " +
                            line.HighlighterId, line.LineNumber, this);
                    }
                }

                if (line.HasDepositionId)
                {
                    var depositions = ImportContext.TranscriptToolkit.Depositions;
                    // An unknown ID leaves CurrentDeposition null. A known one has its children
                    // loaded through a repository read every time a deposition tag appears, even
                    // when it names the current deposition.
                    CurrentDeposition = LoadDeposition(line, out var didChange, depositions);

                    if (CurrentDeposition is null)
                    {
                        throw new TextImportException("Unknown transcript ID: " +
                            line.DepositionId, line.LineNumber, this);
                    }

                    await ImportContext.Repository.Read(
                        async r => await CurrentDeposition.LoadChildren(r));
                }

                if (line.HasSegmentId)
                {
                    // The segment is reloaded only when the tag names a different barcode under
                    // BarcodeComparer, so repeating the same segment tag costs no repository read.
                    // A failed lookup leaves CurrentSegment null and reports the line.
                    if (!BarcodeComparer.Default.Equals(line.SegmentId, 
                        CurrentSegment?.Barcode))
                    {
                        CurrentSegment = await LoadSegment(line);

                        if (CurrentSegment is null)
                        {
                            throw new TextImportException("Unknown segment ID: " + line.SegmentId, 
                                line.LineNumber, this);
                        }

                        await ImportContext.Repository.Read(async r => 
                            await CurrentSegment.LoadChildren(r));
                    }
                }

                if (line.HasDataFields)
                {
                    await ImportLine(line, status);
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation raised inside a line is swallowed here; if another line follows,
                // the check before the try throws it and ends the import without OnComplete.
                continue;
            }
            catch (Exception e)
            {
                status.Exceptions.Add(e);
            }
        }

        await OnComplete(status);
    }

    protected virtual Task OnMediaIdChanging(IExecutionStatus status) => Task.CompletedTask;

    protected virtual Task OnMediaIdChanged(IExecutionStatus status) => Task.CompletedTask;

    protected virtual Task OnHighlighterChanged(CancellationToken token) => Task.CompletedTask;

    protected virtual Task OnDepositionChanged(CancellationToken token) => Task.CompletedTask;

    //============================================================================================
    // Protected Methods

    protected async Task<AudiovisualSegment?> LoadSegment(TaggedImportLine line)
    {
        // The null-forgiving operator relies on the caller having checked HasSegmentId. The method
        // returns the first AudiovisualSegment among the records FindByMediaId finds with
        // FindMediaOptions.FirstResult, or null when there is none.
        var id = line.SegmentId!;

        return (await ImportContext.Repository.Read(r => r.FindByMediaId(id, FindMediaOptions.FirstResult)))
            .OfType<AudiovisualSegment>()
            .FirstOrDefault();
    }

    protected Highlighter? LoadHighlighter(TaggedImportLine line, out bool didChange, 
        IReadOnlyArray<Highlighter> highlighters)
    {
        // Resolves the value first as an integer Id and then as a case-insensitive description; a
        // numeric value with no matching Id still falls through to the description match. For
        // example, "2" returns the current highlighter if its Id is 2, else the highlighter with
        // Id 2, else one described as "2". didChange is true when a different highlighter is
        // returned, or when none is found while one was current.
        Highlighter? newHighlighter = null;
        var strHighlighter = line.HighlighterId;

        if (string.IsNullOrWhiteSpace(strHighlighter))
        {
            didChange = CurrentHighlighter != null;
            return null;
        }

        if (int.TryParse(strHighlighter, out var highlighterId))
        {
            if (CurrentHighlighter?.Id == highlighterId)
            {
                didChange = false;
                return CurrentHighlighter;
            }

            newHighlighter = highlighters.FirstOrDefault(h => h.Id == highlighterId);

            if (newHighlighter is not null)
            {
                didChange = true;
                return newHighlighter;
            }
        }

        if (string.Equals(CurrentHighlighter?.Description, strHighlighter, StringComparison.OrdinalIgnoreCase))
        {
            didChange = false;
            return CurrentHighlighter;
        }

        newHighlighter = highlighters.FirstOrDefault(h =>
            string.Equals(h.Description, strHighlighter, StringComparison.OrdinalIgnoreCase));
        
        if (newHighlighter is not null)
        {
            didChange = true;
            return newHighlighter;
        }

        didChange = CurrentHighlighter != null;

        return null;
    }

    protected Deposition? LoadDeposition(TaggedImportLine line, out bool didChange, 
        IReadOnlyArray<Deposition> depositions)
    {
        // Matches the Id case-insensitively, reusing CurrentDeposition when it already matches,
        // and returns null when nothing in the list has that Id.
        var depositionId = line.DepositionId;

        // if no deposition ID has been specified, clear the current deposition
        if (string.IsNullOrWhiteSpace(depositionId))
        {
            didChange = CurrentDeposition != null;
            return null;
        }

        if (string.Equals(CurrentDeposition?.Id, depositionId, StringComparison.OrdinalIgnoreCase))
        {
            didChange = false;
            return CurrentDeposition;
        }

        Deposition? deposition = depositions.FirstOrDefault(d =>
            string.Equals(d.Id, depositionId, StringComparison.OrdinalIgnoreCase));

        if (deposition is not null)
        {
            didChange = false;
            return deposition;
        }

        didChange = CurrentDeposition != null;
        return null;
    }

    //============================================================================================
    // Public Properties

    /// <summary>
    /// Gets or sets the highlighter used in the current import file.
    /// </summary>
    public Highlighter? CurrentHighlighter { get; set; }

    /// <summary>
    /// Gets or sets the deposition transcript used in the current import file.
    /// </summary>
    public Deposition? CurrentDeposition { get; set; }
    
    /// <summary>
    /// Gets or sets the audiovisual segment used in the current import file.
    /// </summary>
    public AudiovisualSegment? CurrentSegment { get; set; }

    /// <summary>
    /// Gets or sets the audiovisual ID that applies to the current import file.
    /// </summary>
    public string? CurrentMediaId { get; set; }
}
