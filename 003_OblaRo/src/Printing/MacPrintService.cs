/*
 * Lays out print pages on macOS, drawing media records and their label fields in a grid, and
 * prints each job by writing it to a PDF and opening that file for the system print dialog.
 * BeginSession builds a session on the print context's dispatcher under SyncLock and keeps it as
 * PendingSession, disposing any earlier one. Print walks the session's jobs, hands each to the PDF
 * printer, launches the file, then disposes the session. DrawPage sizes and rotates the page, then
 * calls DrawRecord for each grid cell; DrawRecord shows the record in the page model's renderer,
 * captures an image, and places it in the space left after DrawField trims it for each label.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using Humanizer;
using OblaRo.Drawing;
using OblaRo.Drawing.Effects;
using OblaRo.Extensions;
using OblaRo.Media;
using OblaRo.Models;
using OblaRo.Settings;
using OblaRo.Spatial;
using OblaRo.Threading;
using OblaRo.ViewModels.Printing;

using Brushes = System.Windows.Media.Brushes;
using FontFamily = System.Windows.Media.FontFamily;
using ImageDrawing = System.Windows.Media.ImageDrawing;
using Point = OblaRo.Spatial.Point;
using Size = OblaRo.Spatial.Size;
using Thickness = OblaRo.Spatial.Thickness;

namespace OblaRo.Printing;

/// <summary>
/// A macOS print service that renders OblaRo print jobs as PDFs and hands them to the system print dialog.
/// </summary>
[ServiceRegistration(CreationPolicy.Singleton, typeof(IPrintService))]
public class MacPrintService : ServiceBase, IWpfPrintService
{
    /// <summary>
    /// Resolved lazily on first use, through PrintContext and in Print.
    /// </summary>
    private readonly Lazy<IPrintViewModelContext> _printContext;
    private readonly Lazy<IPdfPrinter> _pdfPrinter;

    /// <summary>
    /// Constructs a new instance of the <see cref="MacPrintService"/> class.
    /// </summary>
    public MacPrintService(Func<IMacPrinter, PrintSettings, string?, IMacPrintSession> sessionFactory, Func<IPrintPageViewModel> pageModelFactory, Lazy<IPrintViewModelContext> printContext, Lazy<IPdfPrinter> pdfPrinter, Lazy<IOblaRoContext> oblaRoContext)
        : base(oblaRoContext)
    {
        _printContext = printContext;
        _pdfPrinter = pdfPrinter;

        // Loaded from the running WPF application's resources, so construction depends on
        // System.Windows.Application.Current being set; the `as` cast yields null if the resource
        // isn't a FontFamily.
        var typefaceResource = System.Windows.Application.Current.Resources["OblaRo.FontFamily.Barcode"] as FontFamily;
        BarcodeTypeface = new(typefaceResource, FontStyles.Normal, FontWeights.Regular, FontStretches.Normal);

        SessionFactory = sessionFactory;
        PageModelFactory = pageModelFactory;
    }

    /// <summary>
    /// Gets or sets the holder of the print session while user is determining parameters.
    /// </summary>
    protected IMacPrintSession? PendingSession { get; set; }

    /// <summary>
    /// Gets the factory method for creating new print page view models.
    /// </summary>
    protected Func<IPrintPageViewModel> PageModelFactory { get; }

    /// <summary>
    /// Gets the factory method for creating new print sessions.
    /// </summary>
    protected Func<IMacPrinter, PrintSettings, string?, IMacPrintSession> SessionFactory { get; }


    /// <summary>
    /// Gets the typeface to apply when rendering barcode fields.
    /// </summary>
    protected Typeface BarcodeTypeface { get; }

    /// <inheritdoc/>
    public IPrintViewModelContext PrintContext => _printContext.Value;

    /// <inheritdoc/>
    IPrintContext IPrintService.PrintContext => PrintContext;

    #region Methods
    /// <inheritdoc/>
    public async Task<IPrintSession?> BeginSession(IPrinter printer, PrintSettings settings, string? jobNameDefault = null)
    {
        // Only IMacPrinter instances can start a session; Guard rejects any other printer type.
        var windowsPrinter = printer as IMacPrinter;
        Guard.IsNotNull(windowsPrinter);

        return await PrintContext.Dispatcher.InvokeAsyncChecked(() =>
        {
            // Creating and storing the session under SyncLock means at most one pending session is
            // kept; the previous one is disposed before its replacement is created.
            using (TimedLocker.Lock(SyncLock))
            {
                PendingSession?.Dispose();

                var session = SessionFactory(windowsPrinter, settings, jobNameDefault);
                PendingSession = session;
                return session;
            }
        });
    }

    /// <inheritdoc/>
    public async Task Print(IPrintSession session, IExecutionStatus status)
    {
        try
        {
            // macOS doesn't expose a public API to push page-by-page draw calls into an arbitrary printer.
            // We render to PDF and let the system print workflow (which supports every printer) take over.
            var pdfFolder = Path.Combine(OblaRoContext.Paths.TempFolder, "print");
            // Creates the temp "print" folder if needed; it does nothing when the folder already
            // exists.
            Directory.CreateDirectory(pdfFolder);

            // Starts at -1 and is incremented first, so the first job is index 0 and after the
            // loop it equals the job count minus one (-1 for no jobs).
            var jobIndex = -1;
            foreach (var job in session.Jobs)
            {
                jobIndex++;
                status.ThrowIfCancellationRequested();

                // Unnamed jobs get a 1-based default name, e.g. the third job becomes "OblaRo
                // Print 3"; the name is sanitized before use as a filename, so jobs with the same
                // name write to the same file.
                var name = string.IsNullOrWhiteSpace(job.Name) ? $"OblaRo Print {jobIndex + 1}" : job.Name;
                var file = Path.Combine(pdfFolder, PathHelper.SanitizeFilename(name + ".pdf"));

                // The PDF is fully written before the file is opened.
                await _pdfPrinter.Value.Print(session, jobIndex, file, status);

                // Runs /usr/bin/open directly with the path as one argument, so spaces in the name
                // need no quoting; the process isn't awaited.
                var opener = new ProcessStartInfo("/usr/bin/open") { UseShellExecute = false };
                opener.ArgumentList.Add(file);
                Process.Start(opener);
            }

            // Humanizer pluralizes the count, e.g. 2 jobs give "2 PDFs" and no jobs give "0 PDFs".
            status.Message = $"Prepared {"PDF".ToQuantity(jobIndex + 1)} for the system print dialog.";
        }
        finally
        {
            (session as IMacPrintSession)?.Dispose();
        }
    }

    /// <inheritdoc/>
    public async Task DrawPage(PrintJobPage page, IPrintPageViewModelBase pageModel, DrawingVisual visual, double pixelsPerDip, IExecutionStatus status)
    {
        // The case must be held for the whole draw; if it can't be held, the page is treated as
        // cancelled, and the scope releases it when the method returns.
        using var caseScope = OblaRoContext.Case.TryHold(out var heldCase) ? heldCase : throw new OperationCanceledException();
        var caseContext = heldCase;

        var settings = pageModel.Settings;

        // Converts inches to device-independent units at 96 per inch, e.g. 8.5 x 11 in becomes 816
        // x 1056.
        var paperSizeInPixels = new Size(
            width: settings.PaperSizeInches.Width * 96f,
            height: settings.PaperSizeInches.Height * 96f);

        var template = settings.Template;
        // Margins apply only when the template scales to fit; otherwise records use the full
        // paper.
        var margins = template.ScaleToFit ? settings.Margins : Thickness.Zero;
        var pageRotationAngle = 0f;
        var pageRotationOrigin = Point.Origin;

        // Orientation comes from the paper's own aspect; the page is rotated only when the
        // template's orientation differs from it.
        var orientation = paperSizeInPixels.Aspect.IsLandscape ? PageOrientation.Landscape : PageOrientation.Portrait;
        if (template.Orientation != orientation)
        {
            if (template.Orientation == PageOrientation.Portrait)
            {
                // rotate counter-clockwise
                pageRotationAngle = -90;
                // Pivoting on (H/2, H/2) maps a drawn point (x, y) to (y, H - x), so the
                // transposed H-wide, W-tall drawing lands exactly on the portrait W x H paper.
                pageRotationOrigin = new(paperSizeInPixels.Height / 2f, paperSizeInPixels.Height / 2f);
            }
            else
            {
                // rotate clockwise
                pageRotationAngle = 90;
                // Pivoting on (W/2, W/2) maps (x, y) to (W - y, x), so the transposed H-wide,
                // W-tall drawing fills the landscape W x H paper.
                pageRotationOrigin = new(paperSizeInPixels.Width / 2f, paperSizeInPixels.Width / 2f);
            }
            // From here on, layout uses the template's orientation, with the rotation applied when
            // drawing.
            paperSizeInPixels = paperSizeInPixels.Transpose();
        }

        // Splits the space inside the margins evenly into grid cells, e.g. 816 wide with no
        // margins and 3 columns gives 272 per cell.
        var availableSpacePerRecord = new Size(
            width: (paperSizeInPixels.Width - margins.Horizontal) / template.ColumnCount,
            height: (paperSizeInPixels.Height - margins.Vertical) / template.RowCount);

        // update page model for live preview
        pageModel.SetPageSize(
            widthInches: paperSizeInPixels.Width / 96f,
            heightInches: paperSizeInPixels.Height / 96f);
        pageModel.SetPageMargin(
            leftInches: margins.Left / 96f,
            topInches: margins.Top / 96f,
            rightInches: margins.Right / 96f,
            bottomInches: margins.Bottom / 96f);

        // Everything drawn below goes into this context, so the page rotation pushed next applies
        // to the background and every record.
        using var context = visual.RenderOpen();

        if (pageRotationAngle != 0f)
        {
            var transform = new RotateTransform(pageRotationAngle, pageRotationOrigin.X, pageRotationOrigin.Y);
            // Freezing makes the transform read-only before it is recorded into the drawing.
            if (transform.CanFreeze) transform.Freeze();
            context.PushTransform(transform);
        }

        var blackPen = new Pen(Brushes.Black, 1.0);

        // fill entire page with white as background
        context.DrawRectangle(Brushes.White, null, new Rect(0, 0, paperSizeInPixels.Width, paperSizeInPixels.Height));

        // Slip sheets are left as a blank white page.
        if (!page.IsSlipSheet)
        {
            // Each cell gets an equal share of the page's progress, e.g. a 2 x 3 grid gives each
            // record 1/6.
            var progressLimit = 1f / (template.RowCount * template.ColumnCount);
            for (var r = 0; r < template.RowCount; r++)
            {
                for (var c = 0; c < template.ColumnCount; c++)
                {
                    // This break only leaves the column loop; later rows each stop at this same
                    // check.
                    if (status.CancellationToken.IsCancellationRequested) break;

                    // Records fill the grid row by row, e.g. with 3 columns, row 1 column 2 is
                    // record 5.
                    var record = r * template.ColumnCount + c;
                    // A last page with fewer records than cells leaves the remaining cells empty.
                    if (record >= page.Records.Count) break;

                    // space available to page model
                    var x = margins.Left + availableSpacePerRecord.Width * c;
                    var y = margins.Top + availableSpacePerRecord.Height * r;
                    var bounds = new Extent(x, y, availableSpacePerRecord.Width, availableSpacePerRecord.Height);

                    await DrawRecord(record, bounds, page, pageModel, context, pixelsPerDip, caseContext, status.ToRange(progressLimit));
                }
            }
        }
    }

    /// <inheritdoc/>
    public async Task<Extent> DrawRecord(int recordIndex, Extent bounds, PrintJobPage page, IPrintPageViewModelBase pageModel, DrawingContext ctx, double pixelsPerDip, ICaseContext caseContext, IExecutionStatus status)
    {
        var token = status.CancellationToken;
        var settings = pageModel.Settings;
        var template = settings.Template;
        // 1-based record number across the job, passed to field values, e.g. FirstRecordIndex 10
        // and recordIndex 2 give 13.
        var recordNumber = page.FirstRecordIndex + recordIndex + 1;

        // need to render ourselves since we have nuances for styles, etc.
        var renderer = pageModel.Content.Renderer as IWpfCanvasRenderer;
        Guard.IsNotNull(renderer);

        // print resolution
        var aspect = Aspect.Ratio16x9;
        // Capture size is a 16:9 box matching the cell height at device pixels, e.g. height 270 at
        // pixelsPerDip 2 gives 960 x 540.
        var renderSize = new Size(bounds.Height * aspect.Ratio * (float)pixelsPerDip, bounds.Height * (float)pixelsPerDip);
        var record = page.Records[recordIndex];
        Guard.IsNotNull(record);
        if (status.CancellationToken.IsCancellationRequested) return default;

        ImageDrawing? drawing = null;

        // Attachments are checked in place of their record; anything not matched as non-printable,
        // including null, counts as printable.
        if (IsContentPrintable(record?.GetAttachmentOrSelf() as IMediaRecord))
        {
            drawing = await PrintContext.Dispatcher.InvokeAsyncChecked(async () =>
            {
                // The page model is changed on the dispatcher because the renderer works on the UI
                // thread.
                pageModel!.AvailableSize = renderSize;
                await pageModel.Content.ShowMedia(record, false, Transition.None);
                if (token.IsCancellationRequested) return null;

                // Capture returns null until the renderer is ready, so the loop yields at
                // Background priority to let pending layout and rendering run, and retries until
                // it gets a task or the job is cancelled.
                var task = renderer.Capture();
                while (task == null)
                {
                    if (token.IsCancellationRequested) return null;
                    await System.Windows.Threading.Dispatcher.Yield(System.Windows.Threading.DispatcherPriority.Background);
                    task = renderer.Capture();
                }

                // Cached content is invalidated after the capture starts so the next record's
                // render isn't served from this one; textures are kept.
                renderer.Visual.CacheContext.InvalidateCache(invalidateTexture: false);
                return await task;
            });
        }
        if (status.CancellationToken.IsCancellationRequested) return default;

        // Starts as the whole cell; each field drawn below can shrink it, and what remains is
        // where the image goes.
        var innerBounds = bounds;
        var position = OblaRo.Matrix.Identity;

        // Fields are drawn in template order, so each later field trims space already reduced by
        // earlier ones.
        foreach (var field in template.Fields)
        {
            var label = field.GetValue(record, recordNumber, caseContext.CaseName, out var isBarcode, settings.MaxIncludedBarcodeSegments);
            DrawField(label, field.Position, field.TextStyle, isBarcode, bounds, ref innerBounds, ctx);
        }

        if (status.CancellationToken.IsCancellationRequested) return default;

        if (drawing != null)
        {
            Guard.IsNotNull(drawing);
            var imageSource = drawing.ImageSource;
            var imageSize = new Size((float)imageSource.Width, (float)imageSource.Height);
            Transform rotation = Transform.Identity;

            // Autorotation
            if (settings.AutoRotate)
            {
                var imageAspect = imageSize.Aspect.Ratio;
                var boundsAspect = innerBounds.Aspect.Ratio;
                // Compares aspects on a log scale so wide and tall mismatches weigh the same, e.g.
                // a 16:9 image (1.78) in 0.5 bounds gives |ln 3.56| = 1.27 unrotated versus |ln
                // 1.125| = 0.12 when transposed, so it is rotated.
                var deltaThisRotation = Math.Abs(Math.Log(imageAspect / boundsAspect));

                var transImageAspect = imageSize.Transpose().Aspect.Ratio;
                var transBoundsAspect = innerBounds.Aspect.Ratio;
                var deltaRotated = Math.Abs(Math.Log(transImageAspect / transBoundsAspect));

                // rotate ccw if bounds are portrait and image is landscape; otherwise, don't rotate
                var shouldRotateCcw = deltaRotated < deltaThisRotation;
                if (shouldRotateCcw)
                {
                    // Scaling by height over width around the centre fits the rotated image into
                    // the cell, e.g. a 200 wide, 400 tall cell scales by 2.
                    var virtualScale = innerBounds.Height / innerBounds.Width;
                    var rotationTransform = new RotateTransform(-90, innerBounds.Center.X, innerBounds.Center.Y);
                    var scaleTransform = new ScaleTransform(virtualScale, virtualScale, innerBounds.Center.X, innerBounds.Center.Y);

                    rotation = new TransformGroup { Children = { rotationTransform, scaleTransform } };

                    var wpfMatrix = rotation.Value;
                    // Copies the WPF transform into OblaRo's matrix so the returned extent can be
                    // mapped through the same rotation and scale.
                    var matrix = new OblaRo.Matrix(
                        (float)wpfMatrix.M11, (float)wpfMatrix.M21, (float)wpfMatrix.OffsetX,
                        (float)wpfMatrix.M12, (float)wpfMatrix.M22, (float)wpfMatrix.OffsetY);

                    position = matrix;
                }
            }

            // transform to fit into remaining image space
            if (innerBounds.Aspect.Ratio < imageSize.Aspect.Ratio)
            {
                // A wider image fills the width and is centred vertically, e.g. a 300 x 200 area
                // and a 1.78 image give height 168.75 and offset about 15.6.
                var height = innerBounds.Width / imageSize.Aspect.Ratio;
                var offset = (innerBounds.Height - height) / 2;
                innerBounds = new Extent(innerBounds.X, innerBounds.Y + offset, innerBounds.Width, height);
            }
            else
            {
                // Otherwise the image fills the height and is centred horizontally.
                var width = innerBounds.Height * imageSize.Aspect.Ratio;
                var offset = (innerBounds.Width - width) / 2;
                innerBounds = new Extent(innerBounds.X + offset, innerBounds.Y, width, innerBounds.Height);
            }

            // actual drawing - transform first
            ctx.PushTransform(rotation);
            // The image is drawn in unrotated coordinates and rotated by the pushed transform; Pop
            // removes it so later drawing on this context isn't rotated.
            ctx.DrawImage(drawing.ImageSource, innerBounds.ToRect());
            ctx.Pop();
        }
        status.PercentComplete = 1f;

        // Returns the image area in page coordinates, through the rotation matrix when
        // autorotation applied, or unchanged when it didn't.
        return innerBounds.Transform(position);
    }

    /// <summary>
    /// Draws a text styled single field in OblaRo print format.
    /// </summary>
    /// <param name="value">The user printable value to display.</param>
    /// <param name="position">Location of the field relative to the label.</param>
    /// <param name="textStyle">Text style of the field.</param>
    /// <param name="isBarcode">Flag to indicated if the field is a barcode (formatting needed).</param>
    /// <param name="printBounds">The area allotted for the field.</param>
    /// <param name="innerBounds">Writable content area of the media.</param>
    private void DrawField(string? value, LabelPosition position, TextStyle textStyle, bool isBarcode, Extent printBounds, ref Extent innerBounds, DrawingContext drawingContext)
    {
        // The field's label is drawn from the top or bottom edge of the cell, and innerBounds
        // shrinks to keep it clear of the image.
        var formattedText = textStyle.Format.FormatText(value);

        if (isBarcode)
        {
            // Barcode text is drawn 20% larger in the barcode typeface, e.g. 10 pt becomes 12 pt.
            formattedText.SetFontSize(textStyle.Format.FontSize * 1.2);
            formattedText.SetFontTypeface(BarcodeTypeface);
        }

        // HORIZONTAL ALIGNMENT
        var x = printBounds.X;
        switch (position)
        {
            case LabelPosition.TopLeft:
            case LabelPosition.BottomLeft:
                break;
            case LabelPosition.TopCenter:
            case LabelPosition.BottomCenter:
                x = printBounds.Center.X - (float)formattedText.Width / 2;
                break;
            case LabelPosition.TopRight:
            case LabelPosition.BottomRight:
                x = printBounds.Right - (float)formattedText.Width;
                break;
        }

        // VERTICAL ALIGNMENT
        var y = printBounds.Y;
        switch (position)
        {
            case LabelPosition.TopLeft:
            case LabelPosition.TopCenter:
            case LabelPosition.TopRight:
                // If the text's bottom passes the current inner top, the inner area starts below
                // the text and loses that height, e.g. text 20 high from top 100 with inner top
                // 100 moves it to 120.
                if (printBounds.Top + formattedText.Height > innerBounds.Top)
                {
                    var innerY = printBounds.Top + (float)formattedText.Height;
                    var innerHeight = innerBounds.Bottom - innerY;
                    innerBounds = new(innerBounds.X, innerY, innerBounds.Width, innerHeight);
                }
                break;

            case LabelPosition.BottomLeft:
            case LabelPosition.BottomCenter:
            case LabelPosition.BottomRight:
                // Bottom labels sit with their lower edge on the cell bottom; the inner area then
                // ends at the text's top.
                y = printBounds.Bottom - (float)formattedText.Height;
                if (y < innerBounds.Bottom)
                {
                    var innerBoundsHeight = y - innerBounds.Top;
                    innerBounds = new(innerBounds.X, innerBounds.Y, innerBounds.Width, innerBoundsHeight);
                }
                break;
        }

        drawingContext.DrawText(formattedText, new(x, y));
    }

    /// <summary>
    /// Checks if a record thats content is printable.
    /// </summary>
    /// <param name="record">The record to check for printable content.</param>
    /// <returns>True if the record's content is printable; otherwise, false.</returns>
    private bool IsContentPrintable(IMediaRecord? record)
    {
        // Depositions, designations, audiovisual items, their segments and clips are never drawn
        // as images; only their label fields print.
        switch (record)
        {
            case Deposition:
            case DepositionSegment:
            case Designation:
            case Audiovisual:
            case AudiovisualSegment:
            case Clip:
                return false;
            default:
                return true;
        }
    }
    #endregion
}
