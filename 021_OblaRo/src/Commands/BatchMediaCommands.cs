/*
 * Rotates the pages behind the selected records as a batch. BatchMediaCommandBase turns the
 * selection into a de-duplicated list of page-level media: documents have their descendants loaded
 * and contribute their child pages, pages are taken directly, and annotations contribute their
 * parent pages. BatchMediaRotateCommandBase then asks the derived class for each page's new
 * rotation and copies that angle to the brushes drawing the page in the viewer and, while
 * presenting, in the presentation. It then writes all pages to the repository in one call.
 */
using OblaRo.Drawing;

namespace OblaRo.Commands;

public abstract class BatchMediaRotateCommandBase<T> : BatchMediaCommandBase<T>
    where T : class, IRecordCommandParameter
{
    public BatchMediaRotateCommandBase(Media.IMediaProvider mediaProvider, ICommandContext commandContext)
        : base(commandContext)
    {
        MediaProvider = mediaProvider;
        IsLongRunning = true;
    }

    /// <summary>
    /// Derived classes return the new clockwise angle in degrees, computed from the page's current
    /// one; the result replaces the stored rotation and is copied to the page's brushes.
    /// </summary>
    protected abstract Task<float> GetRotation(float currentDegreesClockwise, IL2MediaWithFile media, T param, IExecutionStatus status);

    protected override bool CanExecuteOverride(T? param, ICaseContext caseContext)
    {
        if (!base.CanExecuteOverride(param, caseContext))
        {
            return false;
        }

        // Besides the base rule of a non-empty selection, every record must be a Document, Page or
        // annotation; a single record of any other type disables the command.
        return GetRecords(param, true, true).All(r => r is Document or Page or IAnnotationRecord);
    }

    protected override Task<CommandResult> ExecuteOverride(T param, ICaseContext caseContext, IExecutionStatus status)
    {
        // Clears the media provider's cache before the base class collects the pages.
        MediaProvider.ClearCache();
        return base.ExecuteOverride(param, caseContext, status);
    }

    protected override async Task Update(IReadOnlyArray<IL2MediaWithFile> records, T param, ICaseContext caseContext, IExecutionStatus status)
    {
        var pages = records.ToReadOnlyWhereOfType<Page>();

        // Only Page records are rotated; if the collected media hold no Page, the user is told and
        // nothing is saved.
        if (pages.Count == 0)
        {
            CommandContext.Messenger.Notify($"Nothing to {OperationVerb.ToLower()}.");
            return;
        }

        // A record with children counts as already treated, and any answer other than Yes ends the
        // run without changes.
        if (records.Any(static r => r.ChildCount > 0))
        {
            var conf = MessageBox.QuestionWithCancel($"{(records.Count > 1 ? "Some pages have" : "This page has")} already been treated.{Str.Nl2}Do you want to continue rotating?", DisplayName, yesButtonText: "Yes, Continue", noButtonText: "No, Cancel");
            var noYes = await CommandContext.NavigationService.ShowMessageDialog(conf);
            if (noYes != DialogResult.Yes)
            {
                CommandContext.Messenger.Notify($"Canceled {OperationVerb.ToLower()}.");
                return;
            }
        }

        // Builds a title such as "Rotate 3 Pages" for three records, or "Rotate 1 Page" for one.
        status.Title = $"{OperationVerb} {Humanizer.ToQuantityExtensions.ToQuantity("Page", records.Count, Humanizer.ShowQuantityAs.Numeric)}";

        var perf = PerformanceTimer.StartNew();

        // Filled by GetMediaBrushes on the first page and reused for the rest, so the drawing
        // trees are walked once per run.
        IReadOnlyArray<MediaDrawing>? media = null;

        var index = 0;
        foreach (var p in pages)
        {
            // Cancellation throws before the next page, so the save below is skipped.
            status.ThrowIfCancellationRequested();

            status.Message = $"{OperationVerb} {p.Barcode}";

            perf.MarkAccumulated("begin");

            var attributes = p.GetAttributes();

            attributes.RotationDegrees = await GetRotation(attributes.RotationDegrees, p, param, status);

            perf.MarkAccumulated("gotrot");

            foreach (var brush in GetMediaBrushes(p, ref media))
            {
                brush.Rotation = attributes.RotationDegrees;
            }

            perf.MarkAccumulated("assrot");

            index++;

            status.SetPercentComplete(index, pages.Count);

            perf.MarkAccumulated("end");
        }

        var message = CommandContext.Messenger.Notify($"Saving changes...", 0);
        status.Message = "Saving changes...";
        await caseContext.Repository.Write(w => w.Update(pages));
        message.Expire();
    }

    /// <summary>
    /// Returns the MediaBrush fills of drawings whose source record is equivalent to the page. The
    /// drawing list comes from the viewer and, while presenting, is merged with the presentation's
    /// drawings and de-duplicated.
    /// </summary>
    private IReadOnlyArray<MediaBrush> GetMediaBrushes(IL2Media record, ref IReadOnlyArray<MediaDrawing>? media)
    {
        if (media is null)
        {
            media = CommandContext.NavigationService.Presentation.ViewerContent.DescendantMediaDrawings;

            if (CommandContext.NavigationService.Presentation.IsPresenting)
            {
                var others = CommandContext.NavigationService.Presentation.PresentationContent.DescendantMediaDrawings;
                media = media.Concat(others).Distinct().ToReadOnly();
            }
        }

        return media
            .Where(m => m.RecordSet.MediaSourceRecord?.IsEquivalent(record) ?? false)
            .Select(m => m.GetFill() as MediaBrush)
            .WhereNotNull()
            .ToReadOnly();
    }

    protected override string OperationVerb => "Rotate";

    protected IMediaProvider MediaProvider { get; }
}

public abstract class BatchMediaCommandBase<T>(ICommandContext commandContext) : RecordCommandBase<T>(commandContext)
    where T : class, IRecordCommandParameter
{
    protected abstract Task Update(IReadOnlyArray<IL2MediaWithFile> media, T param, ICaseContext caseContext, IExecutionStatus status);

    protected abstract string OperationVerb { get; }

    protected override bool CanExecuteOverride(T? param, ICaseContext caseContext)
    {
        return GetRecords(param, true, true).Count > 0;
    }

    protected override async Task<CommandResult> ExecuteOverride(T param, ICaseContext caseContext, IExecutionStatus status)
    {
        // Documents are loaded with their descendants so their pages can be collected; the loading
        // notice expires even if loading fails or is cancelled.
        var records = GetRecords(param, true, true);

        var l1s = records.ToReadOnlyWhereOfType<IL1MediaWithFile>();
        var l2s = new List<IL2MediaWithFile>();

        var message = CommandContext.Messenger.Notify($"Loading records to update...", 0);
        try
        {
            await caseContext.Repository.Read(r => r.LoadDescendants(l1s, false, status.CancellationToken));
            foreach (var f in l1s)
            {
                l2s.AddRange(f.Children.OfType<IL2MediaWithFile>());
            }
        }
        finally
        {
            message.Expire();
        }

        // A page reached more than once (through its document, directly or through an annotation)
        // is de-duplicated before the update.
        l2s.AddRange(records.OfType<IL2MediaWithFile>());

        var l3s = records.ToReadOnlyWhereOfType<IAnnotationRecord>();

        if (l3s.Any())
        {
            var pages = l3s.Select(static l => l.Parent).WhereNotNull().OfType<IL2MediaWithFile>().DistinctByEquivalence();
            l2s.AddRange(pages);
        }

        // Example: a document with pages A and B, plus a direct selection of B, gives A, B, B,
        // which reaches Update as A, B.
        await Update(l2s.DistinctByEquivalence().ToReadOnly(), param, caseContext, status);

        return CommandResult.Completed;
    }
}
