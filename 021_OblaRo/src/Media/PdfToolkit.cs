/*
 * Singleton service that builds PDFs through the PDF builder and keeps case documents in step with
 * their shared PDF files. CheckPageCount compares the stored file size and page count with the
 * file on disk and classifies the change. When pages were added or removed, ReconcilePages asks
 * the user and then calls AddNewPages or RemovePages. Once a change is found, the new size and
 * page count are saved and media is reloaded, even if the user declines. The _checkingPageCount
 * field, guarded by SyncLock, keeps overlapping checks of an equivalent document from running
 * together.
 */
using OblaRo.Collections;
using OblaRo.Commands;
using OblaRo.Data;
using OblaRo.Extensions;
using OblaRo.IO;
using OblaRo.Models;
using OblaRo.Services;
using OblaRo.Spatial;
using OblaRo.Threading;
using OblaRo.ViewModels;

namespace OblaRo.Media;

[ServiceRegistration(CreationPolicy.Singleton, typeof(IPdfToolkit))]
public class PdfToolkit : ServiceBase, IPdfToolkit
{
    /// <summary>
    /// The document currently inside CheckPageCount. It is read and written only under SyncLock,
    /// and only the call that set it clears it.
    /// </summary>
    Document? _checkingPageCount;

    readonly Lazy<IPdfRasterizer> _rasterizer;
    readonly Lazy<IMediaContext> _mediaContext;

    public PdfToolkit(
        IPdfBuilder pdfBuilder,
        ICommandManager commandManager,
        INavigationService navService,
        IMediaProvider mediaProvider,
        Lazy<IPdfRasterizer> pdfRasterizer,
        Lazy<IMediaContext> mediaContext,
        Lazy<IOblaRoContext> oblaRoContext)
        : base(oblaRoContext)
    {

        _rasterizer = pdfRasterizer;
        _mediaContext = mediaContext;

        PdfBuilder = pdfBuilder;
        MediaProvider = mediaProvider;
        CommandManager = commandManager;
        NavigationService = navService;
    }

    protected IMediaProvider MediaProvider { get; }
    protected IPdfBuilder PdfBuilder { get; }
    protected ICommandManager CommandManager { get; }
    protected INavigationService NavigationService { get; }

    public IPdfRasterizer Rasterizer => _rasterizer.Value;

    public void WarmUp()
    {
        // The rasterizer is loaded lazily; touch it here so it is
        // initialized during warmup rather than on first use.
        _ = Rasterizer;
    }

    public void CreatePdf(
        IEnumerable<string> inputImagePaths,
        string outputPdfPath,
        Size? pageSize,
        IExecutionStatus status)
    {
        PdfBuilder.Generate(inputImagePaths, outputPdfPath, pageSize, status);
    }

    public void CreatePdf(
        IEnumerable<IEditablePdfPage> inputPdfPages,
        string outputPdfPath,
        IExecutionStatus status)
    {
        PdfBuilder.Generate(inputPdfPages.ToReadOnly(), outputPdfPath, status);
    }

    /// <summary>
    /// Returns Unchanged, without touching the case, in these cases: no case can be held; the path
    /// is not an existing shared PDF file; the document has no attributes; or Classify reports no
    /// change.
    /// </summary>
    public async Task<PdfPageCheckOutcome> CheckPageCount(Document document, CancellationToken token)
    {
        // The hold taken here is released by the outer finally on every later path, including
        // early returns.
        if (!OblaRoContext.Case.TryHold(out var caseContext))
            return PdfPageCheckOutcome.Unchanged;
        try
        {
            var path = document.GetAbsoluteFilePath();
            path = OblaRoContext.FileManager.PreparePath(path);
            if (path is null)
                return PdfPageCheckOutcome.Unchanged;
            if (document?.IsFileShared != true || !OblaRoContext.FileManager.IsPdfPath(path))
                return PdfPageCheckOutcome.Unchanged;
            if (!OblaRoContext.FileManager.IsFile(path))
                return PdfPageCheckOutcome.Unchanged;

            if (document.Attributes is null)
                return PdfPageCheckOutcome.Unchanged;

            // Missing prior values count as zero.
            var priorFileSize = document.Attributes?.FileSize ?? 0;
            var priorFilePageCount = document.Attributes?.FilePageCount ?? 0;
            var fileSize = new FileInfo(path).Length;
            // Classify gets the page reader as a delegate, so the PDF is opened only if Classify
            // invokes it. The page count read from the file comes back through filePageCount.
            var change = PdfPageReconciliation.Classify(
                priorFileSize, priorFilePageCount, fileSize, () => ReadPageCount(path, token), out var filePageCount);
            if (change == PdfFileChange.None)
                return PdfPageCheckOutcome.Unchanged;

            // Records whether this call set the marker, so the finally block never clears a marker
            // owned by another check.
            var marked = false;
            try
            {
                using (TimedLocker.Lock(SyncLock, nameof(CheckPageCount)))
                {
                    // If an equivalent document is already being checked, this call returns
                    // Unchanged instead of prompting a second time.
                    if (_checkingPageCount?.IsEquivalent(document) == true)
                        return PdfPageCheckOutcome.Unchanged;
                    else _checkingPageCount = document;
                    marked = true;
                }
                var outcome = PdfPageCheckOutcome.ContentChanged;
                // A content-only change skips page reconciliation. Any other change goes to
                // ReconcilePages, which returns Declined, PagesAdded or PagesRemoved.
                if (change != PdfFileChange.Content)
                {
                    outcome = await ReconcilePages(document, change, filePageCount, caseContext, token);
                }

                // Size and page count are stored whatever the reconcile outcome, including
                // Declined.
                var attributes = document.GetAttributes() !;
                attributes.FileSize = fileSize;
                attributes.FilePageCount = filePageCount;
                await caseContext.Repository.Write(w => w.Save(document), token);
                await _mediaContext.Value.ReloadChangedMedia(document.GetAbsoluteFilePath());
                return outcome;
            }
            finally
            {
                using (TimedLocker.Lock(SyncLock, nameof(CheckPageCount)))
                {
                    // Clears the marker only if this check set it and it still holds this document,
                    // since another check may have replaced it.
                    if (marked && _checkingPageCount?.IsEquivalent(document) == true)
                        _checkingPageCount = null;
                }
            }
        }
        finally
        {
            caseContext.Dispose();
        }
    }

    /// <summary>
    /// Holds a reference on the PDF for the whole page count, and releases it when the using block
    /// exits, even on exception.
    /// </summary>
    int ReadPageCount(string path, CancellationToken token)
    {
        var pdf = MediaProvider.GetImageablePdfDocument(path, true) !;
        using (pdf.HoldReference(token))
        {
            return pdf.GetPageCount(token);
        }
    }

    /// <summary>
    /// Loads the pages and collects each one's page number in the file. For PagesAdded it offers to
    /// append the numbers from PagesToAdd. For any other change it finds the pages whose numbers
    /// PagesToRemove returns, warns if they are annotated or referenced, and offers to delete them.
    /// </summary>
    async Task<PdfPageCheckOutcome> ReconcilePages(
        Document document,
        PdfFileChange change,
        int pdfPageCount,
        ICaseContext caseContext,
        CancellationToken token)
    {
        await document.LoadChildren(caseContext.Repository);
        var documentPageNumbers = document.Children.Select(p => p.GetPageNumberInFile()).ToList();
        var pageId = document.Id;
        IMessageBoxViewModel dialog;
        string content;
        DialogResult dialogResult;
        if (change == PdfFileChange.PagesAdded)
        {
            var addPageNumbers = PdfPageReconciliation.PagesToAdd(documentPageNumbers, pdfPageCount).ToReadOnly();
            dialog = NavigationService.CreateMessageDialog(null);
            content = $"Pages have been added to the PDF file for '{pageId}' since the last time it was used." +
                $"{Str.Nl2}" +
                $"Do you want to add the additional pages to the case? This will add the pages at the end of document.";
            dialog.Configure(content, "Add Pages", "Add Pages", "Cancel", null);
            dialog.ButtonOrder = MessageBoxButtonOrder.DefaultLast;
            dialog.Icon = MessageBoxIcon.Question;
            dialogResult = await dialog.ShowDialog();
            // Any result other than Yes returns Declined and leaves the pages as they are.
            if (dialogResult != DialogResult.Yes)
                return PdfPageCheckOutcome.Declined;
            await AddNewPages(document, addPageNumbers, caseContext);
            return PdfPageCheckOutcome.PagesAdded;
        }

        var removePageNumbers = PdfPageReconciliation.PagesToRemove(documentPageNumbers, pdfPageCount);
        // Array.BinarySearch finds matches reliably only if removePageNumbers is sorted ascending.
        var affected = document.Children
            .Where(c => Array.BinarySearch(removePageNumbers, c.GetPageNumberInFile()) >= 0)
            .ToReadOnly();
        // anyTreated: some affected page has child records. usedFor: some record has an affected
        // page as an attachment. Together they choose one of three warnings, or none.
        var anyTreated = affected.Any(a => a.HasChildren);
        var usedFor = (await caseContext.Repository.Read(
            r => r.FindRecordsHavingAttachment(affected.ToDatabaseIds(), false), token))
            .Count > 0;
        dialog = NavigationService.CreateMessageDialog(null);
        content = $"Pages have been removed from the PDF file for '{pageId}' since the last time it was used." +
            $"{Str.Nl2}";
        if (anyTreated && !usedFor)
            content += $"Some of these pages contain saved annotations.{Str.Nl2}";
        else if (!anyTreated && usedFor)
            content += $"Some of these pages are used in notebooks, presentations, or linked to designations.{Str.Nl2}";
        else if (anyTreated && usedFor)
            content += $"Some of these pages contain saved annotations or are used in notebooks, " +
                $"presentations, or linked to designations.{Str.Nl2}";
        content += $"Do you want to delete the affected pages from the case? This will remove " +
                $"the pages from the end of the document.";
        dialog.Configure(content, "Remove Pages", "Remove Pages", "Cancel", null);
        dialog.ButtonOrder = MessageBoxButtonOrder.DefaultLast;
        dialog.Icon = MessageBoxIcon.Question;
        dialogResult = await dialog.ShowDialog();
        if (dialogResult != DialogResult.Yes)
            return PdfPageCheckOutcome.Declined;
        await RemovePages(document, affected, caseContext);
        return PdfPageCheckOutcome.PagesRemoved;
    }

    /// <summary>
    /// Reloads the children within the read-write session, then creates one page per number. Each
    /// page gets Filename ":" plus the number (page 7 becomes ":7"), the document as parent and the
    /// document's AdmittedOn. The new pages are inserted, the document is saved, and the session is
    /// committed once at the end.
    /// </summary>
    static async Task AddNewPages(
        Document document,
        IReadOnlyArray<int> pageNumbers,
        ICaseContext caseContext)
    {
        using var repo = await caseContext.Repository.OpenReadWrite();
        await document.LoadChildren(repo);
        List<Page> pages = new();
        foreach (var pageNumber in pageNumbers)
        {
            var page = document.CreateChild();
            page.Filename = $":{pageNumber}";
            page.Parent = document;
            page.AdmittedOn = document.AdmittedOn;
            pages.Add(page);
        }
        var additional = pages.AsReadOnlyArray();
        document.Children.AddRange(additional);
        await repo.Insert(additional);
        await repo.Save(document);
        await repo.CommitChanges();
    }

    async Task RemovePages(
        Document document,
        IReadOnlyArray<Page> pagesToRemove,
        ICaseContext caseContext)
    {
        // An empty list returns before the delete command runs or the document is saved.
        if (pagesToRemove.Count == 0)
            return;
        // The new count is the old one minus the pages removed, for example 10 - 3 = 7.
        var newChildCount = document.ChildCount - pagesToRemove.Count;
        // The confirmation prompt is suppressed because ReconcilePages calls this only after the
        // user answered Yes.
        var p = new DeleteRecordsCommandParameter { Records = pagesToRemove, SuppressConfirmationPrompt = true };
        await CommandManager.Commands.DeleteRecords.Execute(p);
        document.Children.RemoveEach(pagesToRemove);
        document.ChildCount = newChildCount;

        await caseContext.Repository.Write(w => w.Save(document));
    }
}
