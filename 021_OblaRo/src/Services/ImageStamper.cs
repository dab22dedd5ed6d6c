/*
 * Adds, removes and inspects the exhibit sticker on the first page of a document while holding the
 * case context. AddExhibitStickers handles each placement on its own. It rasterizes the page to a
 * temporary PNG with earlier stickers, or all stamps, suppressed, and bakes in any stored
 * rotation. The result goes back either as a rebuilt PDF with the image page inserted, or as a
 * replaced or newly copied image file. It then adds the sticker as a named stamp and saves the
 * changed records. A failed placement is logged to the status, rolls back its filename changes,
 * and the loop moves on.
 */
using OblaRo.IO;

namespace OblaRo.Services;

[ServiceRegistration(CreationPolicy.PerDependency, typeof(IImageStamper))]
public class ImageStamper : ServiceBase, IImageStamper
{
    /// <summary>
    /// Tag given to every sticker stamp made here. Suppression, removal, lookup and settings reads
    /// all find earlier stickers by this name.
    /// </summary>
    private static readonly string StampName_OblaRoExhibitSticker = "OblaRoSticker";
    /// <summary>
    /// Passed as the suppression name when RemovePdfAnnotations is set, in place of the sticker
    /// name.
    /// </summary>
    private static readonly string StampName_All = "*";

    public ImageStamper(Media.IMediaContext mediaContext, Lazy<IOblaRoContext> oblaRoContext) : base(oblaRoContext)
    {
        MediaContext = mediaContext;
    }
    public Media.IMediaContext MediaContext { get; }
    public async Task AddExhibitStickers(IReadOnlyList<ExhibitStickerPlacement> placements, ImageStamperSettings settings, Threading.IExecutionStatus status)
    {
        // Every public method throws when the case cannot be held. The held context is disposed
        // when the using block ends.
        if (OblaRoContext.Case.TryHold(out ICaseContext caseContext) == false)
        {
            throw new CaseNotAvailableException();
        }
        using (caseContext)
        {
            using TempFolder tempFolder = new(MediaContext.FileManager);
            var updated = new List<ICaseRecord>();
            var beforeCommit = new List<Action>();
            var onRollback = new List<Action>();
            // With 4 placements each one adds 0.25. An empty list gives infinity here, but the
            // loop then never runs and the final line sets 1.0.
            var progressEach = 1f / placements.Count;
            foreach (var placement in placements)
            {
                status.ThrowIfCancellationRequested();
                status.Message = "Adding sticker to '" + placement.Document.Id + "'...";
                try
                {
                    // Reset for each placement, so commit actions, rollback actions and saved
                    // records apply only to the current document.
                    updated.Clear();
                    beforeCommit.Clear();
                    onRollback.Clear();
                    var doc = placement.Document;
                    var originalDocPath = doc.GetAbsoluteFilePath();
                    var page = await GetPage(doc, caseContext.Repository);
                    var stampablePage = MediaContext.MediaProvider.GetStampableFile(page);
                    var originalPagePath = page.GetAbsoluteFilePath();
                    // Releases loaded media for the page path before the file is read and
                    // replaced.
                    await MediaContext.UnloadMedia(originalPagePath);

                    var isPdfStampable = page.IsPdf;
                    // Only PNG images count as image stamps. Backups are made only for PDF pages
                    // or PNG images.
                    var isImageStamp = OblaRoContext.FileManager.IsImagePath(stampablePage.Path) && stampablePage.Path.EndsWith(".png", StringComparison.OrdinalIgnoreCase);

                    // Save .backup before modification if requested
                    if ((isPdfStampable || isImageStamp) && settings.CreateBackupBeforeStamping)
                    {
                        await SaveBackup(stampablePage);
                    }

                    // The DPI setting times 11, so a setting of 100 rasterizes at 1100.
                    var ppi = MediaContext.AppSettings.ImageStamper.RasterizeDpi * 11;
                    // Earlier stamps matching this name are left out of the raster, so old
                    // stickers are not burned into the new page image.
                    var suppressName = settings.RemovePdfAnnotations ? StampName_All : StampName_OblaRoExhibitSticker; // suppress any annotations we created previously, not rasterized into this page, if option is enabled
                    // rasterize the page to a new temp image
                    var imageableFile = MediaContext.MediaProvider.GetImageableFile(page);
                    var imageOptions = new Media.ImageParameters(imageableFile, ppi){ SuppressStampsWithName = suppressName };
                    var pngPath = tempFolder.GetFirstAvailableFilePath("page.png");

                    using (var pngImage = imageableFile.GetImage(imageOptions, ppi, status.CancellationToken))
                    using (var pngStream = new FileStream(pngPath, FileMode.Create, FileAccess.Write))
                    {
                        pngImage.Stream.CopyTo(pngStream);
                    }

                    var pngFile = MediaContext.MediaProvider.GetImageFile(pngPath);
                    // Pages without attributes are treated as unrotated.
                    var rotation = new Spatial.Angle(page.Attributes?.RotationDegrees ?? 0, Spatial.AngleUnits.Degrees);

                    if (rotation.IsRotated)
                    {
                        // The rotation is now in the pixels, so the stored rotation is reset to 0
                        // before the save and the page is queued for saving.
                        await pngFile.Rotate(rotation, status.CancellationToken);
                        beforeCommit.Add(() =>
                        {
                            page.GetAttributes().RotationDegrees = 0;
                        });
                        updated.Add(page);
                    }

                    if (page.IsPdf)
                    {
                        // PDF split/insert approach
                        var docPages = new List<Media.IEditablePdfPage>();
                        var toolkit = MediaContext.PdfToolkit;
                        var pdfExecutionStatus = new Threading.ExecutionStatus(status.CancellationToken);
                        // Zero-based index of the page in its file. For page 3 of 5, pageIdx is 2,
                        // the loop copies pages 1, 2, 4 and 5, and Insert at index 2 puts the new
                        // image page back third.
                        var pageIdx = page.GetPageNumberInFile() - 1;
                        var pdfDocument = MediaContext.MediaProvider.GetEditablePdfDocument(stampablePage.Path, true);
                        var docPageCount = pdfDocument.GetPageCount();
                        for (int i = 1; i < docPageCount + 1; i++)
                        {
                            if (i == pageIdx + 1)
                                continue;
                            docPages.Add(pdfDocument.GetPage(i));
                        }
                        // add the stampable image
                        var pdfPage = stampablePage as Media.IPdfPage;
                        // The PDF branch needs the stampable file to be a PDF page, for its source
                        // dimensions.
                        Guard.IsNotNull(pdfPage, nameof(pdfPage));
                        var pdfImageSize = pdfPage.GetSourceDimensions();
                        var pdfPath = tempFolder.GetFirstAvailableFilePath("page.pdf");
                        // The single-page PDF wrapping the PNG gets the original page's size, so
                        // the rebuilt document keeps its layout.
                        toolkit.CreatePdf([pngPath], pdfPath, pageSize: pdfImageSize, status: pdfExecutionStatus);
                        docPages.Insert(pageIdx, MediaContext.MediaProvider.GetEditablePdfPage(pdfPath, 1));
                        // release the image artifact handle
                        await MediaContext.UnloadMedia(originalPagePath);
                        // save the new document
                        var newDocPath = tempFolder.GetFirstAvailableFilePath("doc.pdf");
                        toolkit.CreatePdf(docPages, newDocPath, status: pdfExecutionStatus);
                        // The rebuilt PDF keeps the original document path, so no filename record
                        // changes in this branch.
                        await MediaContext.FileManager.ReplaceWithRetries(newDocPath, originalDocPath);
                    }
                    else
                    {
                        // Image approach: replace page file with new image
                        var destinationPath = Path.ChangeExtension(originalPagePath, ".png");
                        // if filename doesn't need to change, just overwrite, otherwise create new

                        if (destinationPath == originalPagePath)
                        {
                            await MediaContext.FileManager.ReplaceWithRetries(pngPath, originalPagePath);
                        }
                        else
                        {
                            destinationPath = MediaContext.FileManager.GetFirstAvailableFilePath(destinationPath);
                            await MediaContext.FileManager.CopyFile(pngPath, destinationPath);
                            var filename = Path.GetFileName(destinationPath);
                            var originalDocFilename = doc.Filename;
                            var originalPageFilename = page.Filename;
                            doc.Filename = filename;
                            page.Filename = filename;
                            // Restores both old filenames if a later step in this placement
                            // throws.
                            onRollback.Add(() =>
                            {
                                doc.Filename = originalDocFilename;
                                page.Filename = originalPageFilename;
                            });
                            updated.Add(doc);
                            updated.Add(page);
                        }
                    }

                    // Fetched again because the page file, or its filename, may have changed
                    // above.
                    stampablePage = MediaContext.MediaProvider.GetStampableFile(page);
                    var dims = stampablePage.GetDimensions();
                    var aspect = dims.Aspect;

                    // always use 8.5x11
                    var h = 792f;
                    // Height is fixed at 792 and width comes from the aspect ratio. A ratio of
                    // 0.75 gives a 594 by 792 extent.
                    var pageSize = new Spatial.Size(aspect.Ratio * h, h);
                    var pageExtent = new Spatial.Extent(pageSize);
                    var sourceOffset = placement.Settings.Offset;
                    // For a transposed page, the offset, shape, scale, corner radius, stroke and
                    // font sizes are all multiplied by the aspect ratio. The labels are then
                    // refilled and the sticker is updated. These changes are written into the
                    // placement's own Settings and Sticker.
                    if (rotation.IsTransposed)
                    {
                        // scale (poor man's rotation)
                        var ratio = aspect.Ratio;
                        sourceOffset *= ratio;
                        placement.Sticker.Shape.Scale(aspect.Ratio);
                        placement.Settings.Scale *= aspect.Ratio;
                        placement.Settings.Size = placement.Sticker.Shape.Size;
                        placement.Settings.RoundedCornerRadius *= ratio;
                        placement.Settings.StrokeThickness *= ratio;
                        foreach (var field in placement.Settings.Fields)
                        {
                            field.TextStyle.Format.FontSize *= ratio;

                        }
                        placement.Sticker.FillLabels(placement.DocumentIndex, placement.Document, placement.CaseName, 1.0f, placement.Settings.Fields, MediaContext.MediaProvider);
                        placement.Sticker.UpdateSettings(placement.Settings, ratio, MediaContext.MediaProvider);
                    }

                    // The offset is measured from the configured reference point inside the page
                    // extent.
                    placement.Sticker.SetPosition(sourceOffset, placement.Settings.ReferencePoint, pageExtent);
                    placement.Sticker.UpdateLabelPositions(MediaContext.MediaProvider);
                    // Stamped under the sticker name, so HasExhibitSticker, RemoveExhibitSticker
                    // and later passes can find it.
                    await stampablePage.AddStamp(placement.Sticker, StampName_OblaRoExhibitSticker, settings.RemovePdfAnnotations, placement.Settings);
                    // Runs only after stamping succeeds. A failing action is logged, but the
                    // others still run and the save goes ahead.
                    foreach (var action in beforeCommit)
                    {
                        try
                        {
                            action();
                        }
                        catch (Exception ex)
                        {
                            status.Exceptions.Add(ex);
                        }
                    }
                    if (updated.Count > 0)
                    {
                        // Only pages or documents whose rotation or filename changed are saved, in
                        // one write.
                        await caseContext.Repository.Write(w => w.Save(updated));
                    }
                }
                catch (Exception ex)
                {
                    // Rollback actions only restore the document and page filenames set in the
                    // image branch. Each rollback failure is logged as well.
                    status.Exceptions.Add(ex);
                    foreach (var action in onRollback)
                    {
                        try
                        {
                            action();
                        }
                        catch (Exception rollbackEx)
                        {
                            status.Exceptions.Add(rollbackEx);
                        }
                    }
                }
                // Advanced whether the placement succeeded or failed, so progress reaches the end
                // even with errors.
                status.PercentComplete += progressEach;
            }
            status.PercentComplete = 1.0f;
        }
    }

    public async Task RemoveExhibitSticker(Document doc, ImageStamperSettings settings, CancellationToken token = default)
    {
        if (OblaRoContext.Case.TryHold(out var caseContext) == false)
        {
            throw new CaseNotAvailableException();
        }
        using (caseContext)
        {
            var page = await GetPage(doc, caseContext.Repository);
            // Throws when the first page's media file cannot be found on disk.
            if (page.TryFindExistingMediaPath(out var path) == false)
            {
                throw new FileNotFoundException();
            }
            var stampablePage = MediaContext.MediaProvider.GetStampableFile(page);

            // Save .backup before modification if requested
            if (settings.CreateBackupBeforeStamping)
            {
                await SaveBackup(stampablePage);
            }

            // Removes stamps with the sticker name. The RemovePdfAnnotations flag is passed
            // through to the stamp removal.
            await stampablePage.RemoveStamps(StampName_OblaRoExhibitSticker, settings.RemovePdfAnnotations);
        }
    }
    public async Task<bool> HasExhibitSticker(Document doc)
    {
        if (OblaRoContext.Case.TryHold(out var caseContext) == false)
        {
            throw new CaseNotAvailableException();
        }
        using (caseContext)
        {
            var page = await GetPage(doc, caseContext.Repository);
            if (page.TryFindExistingMediaPath(out var path) == false)
            {
                throw new FileNotFoundException();
            }
            // True when the first page carries a stamp with the sticker name.
            return MediaContext.MediaProvider.GetStampableFile(page).HasStamp(StampName_OblaRoExhibitSticker);
        }
    }
    public async Task<ExhibitStickerSettings> GetExhibitStickerSettings(Document doc)
    {
        if (OblaRoContext.Case.TryHold(out var caseContext) == false)
        {
            throw new CaseNotAvailableException();
        }
        using (caseContext)
        {
            var page = await GetPage(doc, caseContext.Repository);
            if (page.TryFindExistingMediaPath(out var path) == false)
            {
                throw new FileNotFoundException();
            }
            // Reads the settings stored with the sticker stamp on the first page.
            return MediaContext.MediaProvider.GetStampableFile(page).GetStampSettings(StampName_OblaRoExhibitSticker);
        }
    }

    private async Task SaveBackup(IO.IFile file)
    {
        var path = file.Path;
        // For page.pdf this gives page.backup.pdf. An existing backup is deleted first, so only
        // the copy from the latest run is kept.
        var backupPath = Path.ChangeExtension(path, ".backup" + Path.GetExtension(path));
        if (File.Exists(backupPath))
        {
            await MediaContext.FileManager.DeleteWithRetries(backupPath);
        }
        await MediaContext.FileManager.CopyFile(path, backupPath);
    }

    private static async Task<Page> GetPage(Document doc, IRepository repository)
    {
        var pages = await doc.GetChildren(repository);
        // A document must have at least one child page. Only the first one is ever stamped or
        // inspected.
        Guard.IsTrue(pages.Count > 0);
        return pages[0];
    }
}
