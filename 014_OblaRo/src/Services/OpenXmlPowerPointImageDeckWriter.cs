/*
 * Builds the package parts in dependency order: the master, its layout and the theme first, then
 * one slide part per slide, and the presentation part last. Each part is fed XML built as strings.
 * Every slide refers to the single layout, which refers back to the master. Every picture comes
 * from its own PNG image part on its slide. Slide sizes and positions are in EMUs.
 */
using System.Security;
using System.Text;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using OblaRo.IO.Export;
using OblaRo.Threading;

namespace OblaRo.Services;

/// <summary>
/// Writes an image deck as a PowerPoint (.pptx) file through DocumentFormat.OpenXml: one slide per
/// image slide, its layers as pictures in draw order, each placed where the slide's canvas puts it,
/// the canvas fitted and centred on a slide of the deck's aspect.
/// </summary>
[ServiceRegistration(CreationPolicy.Transient, typeof(IPowerPointImageDeckWriter))]
public class OpenXmlPowerPointImageDeckWriter : IPowerPointImageDeckWriter
{
    /// <summary>
    /// Prefixes declared on the root of every part fed below, so the a:, r: and p: elements
    /// resolve.
    /// </summary>
    private const string Namespaces = "xmlns:a=\"http://schemas.openxmlformats.org/drawingml/2006/main\" "
        + "xmlns:r=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships\" "
        + "xmlns:p=\"http://schemas.openxmlformats.org/presentationml/2006/main\"";

    /// <summary>
    /// The group properties every shape tree must begin with. The group takes shape id 1, so
    /// pictures start at 2.
    /// </summary>
    private const string EmptyTree = "<p:nvGrpSpPr><p:cNvPr id=\"1\" name=\"\"/><p:cNvGrpSpPr/><p:nvPr/></p:nvGrpSpPr><p:grpSpPr/>";

    /// <summary>A slide is 7.5 inches high (in EMUs); its width follows the deck's aspect.</summary>
    private const long SlideHeight = 6858000;

    public Task Write(ImageDeck deck, string path, IExecutionStatus status)
    {
        // For a 16:9 deck, 6858000 × 1.7778 rounds to 12192000 EMUs.
        var cx = (long)Math.Round(SlideHeight * deck.Aspect.Ratio);
        using var document = PresentationDocument.Create(path, PresentationDocumentType.Presentation);
        var presentation = document.AddPresentationPart();
        var master = presentation.AddNewPart<SlideMasterPart>();
        var layout = master.AddNewPart<SlideLayoutPart>();
        // The layout must refer to its master, and the master to its layout, for the layout list
        // below to resolve.
        layout.AddPart(master);
        var theme = master.AddNewPart<ThemePart>();
        // The theme is related to both the master and the presentation.
        presentation.AddPart(theme);
        Feed(theme, Theme());
        Feed(layout, $"<p:sldLayout {Namespaces}><p:cSld><p:spTree>{EmptyTree}</p:spTree></p:cSld><p:clrMapOvr><a:masterClrMapping/></p:clrMapOvr></p:sldLayout>");
        Feed(master, $"<p:sldMaster {Namespaces}><p:cSld><p:spTree>{EmptyTree}</p:spTree></p:cSld>"
            + "<p:clrMap bg1=\"lt1\" tx1=\"dk1\" bg2=\"lt2\" tx2=\"dk2\" accent1=\"accent1\" accent2=\"accent2\" accent3=\"accent3\" accent4=\"accent4\" accent5=\"accent5\" accent6=\"accent6\" hlink=\"hlink\" folHlink=\"folHlink\"/>"
            + $"<p:sldLayoutIdLst><p:sldLayoutId id=\"2147483649\" r:id=\"{master.GetIdOfPart(layout)}\"/></p:sldLayoutIdLst></p:sldMaster>");

        var slideIds = new StringBuilder();
        for (var i = 0; i < deck.Slides.Length; i++)
        {
            // Cancellation is checked once per slide, before that slide's part is added.
            status.ThrowIfCancellationRequested();
            var slide = deck.Slides[i];
            var part = presentation.AddNewPart<SlidePart>();
            part.AddPart(layout);
            // The canvas is scaled to fit the slide and centred on it.
            var scale = Math.Min(cx / (double)slide.Canvas.Width, SlideHeight / (double)slide.Canvas.Height);
            var left = (cx - slide.Canvas.Width * scale) / 2;
            var top = (SlideHeight - slide.Canvas.Height * scale) / 2;
            var pictures = new StringBuilder();
            // Picture ids start after the group's id 1, so the first picture is 2.
            var id = 1;
            foreach (var layer in slide.Layers)
            {
                // Each layer's PNG bytes go into a new image part, which the picture's blip refers
                // to by relationship id.
                var image = part.AddImagePart(ImagePartType.Png);
                using (var png = new MemoryStream(layer.Png))
                    image.FeedData(png);
                var b = layer.Bounds;
                // Layer names and slide titles are escaped because they go inside XML attributes.
                // Offsets and extents are the layer bounds scaled and shifted by the centring
                // offsets, then truncated to whole EMUs.
                pictures.Append($"<p:pic><p:nvPicPr><p:cNvPr id=\"{++id}\" name=\"{SecurityElement.Escape(layer.Name)}\"/><p:cNvPicPr><a:picLocks noChangeAspect=\"1\"/></p:cNvPicPr><p:nvPr/></p:nvPicPr>"
                    + $"<p:blipFill><a:blip r:embed=\"{part.GetIdOfPart(image)}\"/><a:stretch><a:fillRect/></a:stretch></p:blipFill>"
                    + $"<p:spPr><a:xfrm><a:off x=\"{(long)(left + b.X * scale)}\" y=\"{(long)(top + b.Y * scale)}\"/><a:ext cx=\"{(long)(b.Width * scale)}\" cy=\"{(long)(b.Height * scale)}\"/></a:xfrm><a:prstGeom prst=\"rect\"><a:avLst/></a:prstGeom></p:spPr></p:pic>");
            }

            Feed(part, $"<p:sld {Namespaces}><p:cSld name=\"{SecurityElement.Escape(slide.Title)}\"><p:spTree>{EmptyTree}{pictures}</p:spTree></p:cSld><p:clrMapOvr><a:masterClrMapping/></p:clrMapOvr></p:sld>");
            // Slide ids count up from 256 in deck order, and that order is the order of the slide
            // list.
            slideIds.Append($"<p:sldId id=\"{256 + i}\" r:id=\"{presentation.GetIdOfPart(part)}\"/>");
            // Reported as a fraction from 0 to 1 of the slides written.
            status.PercentComplete = (i + 1f) / deck.Slides.Length;
        }

        // Fed last because it lists the master's relationship id and every slide's.
        Feed(presentation, $"<p:presentation {Namespaces}><p:sldMasterIdLst><p:sldMasterId id=\"2147483648\" r:id=\"{presentation.GetIdOfPart(master)}\"/></p:sldMasterIdLst>"
            + $"<p:sldIdLst>{slideIds}</p:sldIdLst><p:sldSz cx=\"{cx}\" cy=\"{SlideHeight}\"/><p:notesSz cx=\"6858000\" cy=\"9144000\"/></p:presentation>");
        // The work is all synchronous, so an already completed task is returned.
        return Task.CompletedTask;
    }

    /// <summary>
    /// The string is written to the part as UTF-8 bytes, replacing whatever the part held.
    /// </summary>
    private static void Feed(OpenXmlPart part, string xml)
    {
        using var stream = new MemoryStream(Encoding.UTF8.GetBytes(xml));
        part.FeedData(stream);
    }

    /// <summary>The plainest theme PowerPoint opens: black on white, Arial, solid fills and lines.</summary>
    private static string Theme()
    {
        // Each style list below gets three copies of one entry.
        static string Three(string style) => string.Concat(Enumerable.Repeat(style, 3));
        const string fill = "<a:solidFill><a:schemeClr val=\"phClr\"/></a:solidFill>";
        // Colour names starting with "lt" are white and the rest are black.
        var colors = string.Concat(new[] { "dk1", "lt1", "dk2", "lt2", "accent1", "accent2", "accent3", "accent4", "accent5", "accent6", "hlink", "folHlink" }
            .Select(c => $"<a:{c}><a:srgbClr val=\"{(c.StartsWith("lt") ? "FFFFFF" : "000000")}\"/></a:{c}>"));
        const string font = "<a:latin typeface=\"Arial\"/><a:ea typeface=\"\"/><a:cs typeface=\"\"/>";
        return $"<a:theme {Namespaces} name=\"OblaRo\"><a:themeElements><a:clrScheme name=\"OblaRo\">{colors}</a:clrScheme>"
            + $"<a:fontScheme name=\"OblaRo\"><a:majorFont>{font}</a:majorFont><a:minorFont>{font}</a:minorFont></a:fontScheme>"
            + $"<a:fmtScheme name=\"OblaRo\"><a:fillStyleLst>{Three(fill)}</a:fillStyleLst><a:lnStyleLst>{Three($"<a:ln>{fill}</a:ln>")}</a:lnStyleLst>"
            + $"<a:effectStyleLst>{Three("<a:effectStyle><a:effectLst/></a:effectStyle>")}</a:effectStyleLst><a:bgFillStyleLst>{Three(fill)}</a:bgFillStyleLst></a:fmtScheme>"
            + "</a:themeElements></a:theme>";
    }
}
