using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using iTextSharp.text.pdf;
using OblaRo.Data;
using OblaRo.Drawing;
using OblaRo.Settings;
using OblaRo.Spatial;
using PdfRectangle = iTextSharp.text.Rectangle;

namespace OblaRo.Media;

/// <summary>
/// One page of a <see cref="TextSharpPdfDocument"/>. A stamp is a stamp annotation named by its
/// /NM entry, its appearance drawn from a CanvasDrawing, carrying the sticker settings it was
/// made with. The name "*" stands for every annotation of the page.
/// </summary>
[ServiceRegistration(CreationPolicy.PerDependency, typeof(IEditablePdfPage))]
public class TextSharpPdfPage : MediaFile<IImageMedia>, IEditablePdfPage
{
    private const string AllAnnotations = "*";

    /// <summary>
    /// Drawing units per page height, as in the image stamper: 11 inches at 72 points per inch.
    /// </summary>
    private const float DrawingPageHeight = 792f;

    private static readonly PdfName SettingsKey = new("OblaRoStampSettings");

    public TextSharpPdfPage(IPdfDocument document, int pageNumber, IMediaContext mediaContext) : base(document.Path, mediaContext)
    {
        Guard.IsTrue(pageNumber > 0);

        Document = document as TextSharpPdfDocument ?? throw new ArgumentException("Document must be TextSharpPdfDocument");
        PageNumber = pageNumber;
    }

    /// <summary>
    /// Gets the number of this page in the parent document.
    /// </summary>
    public int PageNumber { get; }

    /// <summary>
    /// Gets the parent document.
    /// </summary>
    public TextSharpPdfDocument Document { get; }

    /// <inheritdoc />
    IPdfDocument IPdfPage.Document => Document;

    /// <inheritdoc />
    public Size GetSourceDimensions() => Document.GetPageSize(PageNumber);

    /// <inheritdoc />
    public Size GetDimensions() => MediaContext.GetMediaSizeInPoints(GetSourceDimensions().Aspect);

    /// <inheritdoc />
    public bool HasStamp(string name) => Document.Read(reader => FindStamp(reader, name) is not null);

    /// <inheritdoc />
    public ExhibitStickerSettings? GetStampSettings(string name)
    {
        var text = Document.Read(reader => FindStamp(reader, name)?.GetAsString(SettingsKey)?.ToUnicodeString());
        if (string.IsNullOrEmpty(text))
            return null;

        try
        {
            if (MediaContext.PdfContentSerializer.Deserialize(text).TryCreateInstanceAs(typeof(ExhibitStickerSettings), out var settings))
                return settings as ExhibitStickerSettings;
        }
        catch (Exception ex)
        {
            Log.Warning($"Ignoring unreadable sticker settings on '{Path}': {ex.Message}");
        }

        return null;
    }

    /// <inheritdoc />
    public Task AddStamp(CanvasDrawing cd, string name, bool removePdfAnnotations = false, ExhibitStickerSettings? settings = null)
    {
        // Any stamp of that name is replaced, so stamps do not stack.
        return Edit(removePdfAnnotations ? AllAnnotations : name, (stamper, box) =>
        {
            var stamp = CreateStamp(stamper.Writer, box, cd, name);
            if (settings != null)
                stamp.Put(SettingsKey, new PdfString(MediaContext.PdfContentSerializer.Serialize(settings.ToDataObject().ToDataValue()), PdfObject.TEXT_UNICODE));
            stamper.AddAnnotation(stamp, PageNumber);
        });
    }

    /// <inheritdoc />
    public Task RemoveStamps(string name, bool removePdfAnnotations = false) =>
        Edit(removePdfAnnotations ? AllAnnotations : name, null);

    /// <inheritdoc />
    public void WritePage(Stream output, CancellationToken token = default) => WritePage(output, null, token);

    /// <inheritdoc />
    public void WritePage(Stream output, string? suppressStampsWithName, CancellationToken token = default)
    {
        VerifyFile(token);
        token.ThrowIfCancellationRequested();

        var reader = TextSharpPdfDocument.OpenReader(Path);
        try
        {
            if (suppressStampsWithName != null)
                RemoveAnnotations(reader, suppressStampsWithName);

            reader.SelectPages([PageNumber]);

            // The stream belongs to the caller, who closes it.
            var stamper = new PdfStamper(reader, output);
            stamper.Writer.CloseStream = false;
            stamper.Close();
        }
        finally
        {
            reader.Close();
        }
    }

    /// <summary>
    /// Removes the annotations named <paramref name="removeName"/> and adds what
    /// <paramref name="add"/> draws on the page's crop box, writing a sibling file that then
    /// replaces this one. With nothing to remove or add, the file is left untouched.
    /// </summary>
    private async Task Edit(string removeName, Action<PdfStamper, PdfRectangle>? add)
    {
        VerifyFile();

        var tempPath = FileManager.GetFirstAvailableFilePath(System.IO.Path.ChangeExtension(Path, ".stamping.pdf"));
        var reader = TextSharpPdfDocument.OpenReader(Path);
        try
        {
            if (!RemoveAnnotations(reader, removeName) && add == null)
                return;

            using var output = new FileStream(tempPath, FileMode.CreateNew, FileAccess.Write);
            var stamper = new PdfStamper(reader, output);
            add?.Invoke(stamper, reader.GetCropBox(PageNumber));
            stamper.Close();
        }
        finally
        {
            reader.Close();
        }

        // Unloading first releases any handle the media context holds on the file.
        await MediaContext.UnloadMedia(Path);
        await FileManager.ReplaceWithRetries(tempPath, Path);
        Document.Reload();
    }

    private bool RemoveAnnotations(PdfReader reader, string name)
    {
        var page = reader.GetPageN(PageNumber);
        var annotations = page.GetAsArray(PdfName.Annots);
        if (annotations == null)
            return false;

        var kept = new PdfArray();
        for (var i = 0; i < annotations.Size; i++)
        {
            if (!IsNamed(annotations.GetAsDict(i), name))
                kept.Add(annotations[i]);
        }

        if (kept.Size == annotations.Size)
            return false;

        if (kept.Size == 0)
            page.Remove(PdfName.Annots);
        else
            page.Put(PdfName.Annots, kept);

        return true;
    }

    private PdfDictionary? FindStamp(PdfReader reader, string name)
    {
        var annotations = reader.GetPageN(PageNumber).GetAsArray(PdfName.Annots);
        for (var i = 0; i < (annotations?.Size ?? 0); i++)
        {
            var annotation = annotations!.GetAsDict(i);
            if (annotation != null && IsNamed(annotation, name))
                return annotation;
        }

        return null;
    }

    private static bool IsNamed(PdfDictionary? annotation, string name) =>
        name == AllAnnotations || annotation?.GetAsString(PdfName.Nm)?.ToUnicodeString() == name;

    /// <summary>
    /// Makes a printable stamp annotation over the drawing's bounds. The drawing's units are
    /// scaled so that 792 of them span the page height, with y running down from the top.
    /// </summary>
    private static PdfAnnotation CreateStamp(PdfWriter writer, PdfRectangle box, CanvasDrawing cd, string name)
    {
        var scale = box.Height / DrawingPageHeight;
        var bounds = cd.Shape.Bounds.Inflate(cd.GetStrokeThickness());
        var rect = new PdfRectangle(
            box.Left + bounds.Left * scale, box.Top - bounds.Bottom * scale,
            box.Left + bounds.Right * scale, box.Top - bounds.Top * scale);

        // The appearance's bounding box is the annotation's rectangle, so it is drawn in page
        // space with no further mapping.
        var appearance = PdfAppearance.CreateAppearance(writer, rect.Width, rect.Height);
        appearance.BoundingBox = rect;
        appearance.ConcatCtm(scale, 0, 0, -scale, box.Left, box.Top);
        appearance.Draw(cd);

        var stamp = PdfAnnotation.CreateStamp(writer, rect, null, name);
        stamp.Put(PdfName.Nm, new PdfString(name, PdfObject.TEXT_UNICODE));
        stamp.SetAppearance(PdfAnnotation.AppearanceNormal, appearance);
        stamp.Flags = PdfAnnotation.FLAGS_PRINT;
        return stamp;
    }
}
