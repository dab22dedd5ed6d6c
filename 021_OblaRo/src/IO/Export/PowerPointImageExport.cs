/*
 * Renders each media record into an image slide with the export context's image writer, then
 * passes the collected slides to a deck writer from the injected factory, which writes the file.
 * Progress is split: 85% is spread evenly over the records and 15% goes to writing the deck. An
 * existing output file is deleted first. The canvas comes from the first slide and the aspect from
 * the settings, each with a fallback.
 */
using System.Collections.Immutable;

using OblaRo.Collections;
using OblaRo.Media;
using OblaRo.Models;
using OblaRo.Services;
using OblaRo.Spatial;
using OblaRo.Threading;

namespace OblaRo.IO.Export;

/// <summary>
/// Exports the records as a PowerPoint deck of ready-made images - each image a slide at the film's aspect ratio.
/// </summary>
public class PowerPointImageExport : MediaExport<IMediaRecord>,
                                     IImageExport
{
    /// <summary>
    /// Called once per Export, so each run gets a new deck writer; Clone hands the same factory on.
    /// </summary>
    private readonly Func<IPowerPointImageDeckWriter> _deckWriterFactory;

    /// <summary>
    /// The share of the progress range given to rendering the layers; the rest goes to writing the deck.
    /// </summary>
    internal const float RenderShare = 0.85f;

    /// <inheritdoc/>
    public PowerPointImageExport(
            IReadOnlyArray<IMediaRecord> records,
            string outputPath,
            IExportContext exportContext,
            IMediaContext mediaContext,
            Func<IPowerPointImageDeckWriter> deckWriterFactory)
        : base(records, outputPath, exportContext, mediaContext)
    {
        _deckWriterFactory = deckWriterFactory;
    }

    /// <inheritdoc/>
    public override IExportToFile Clone(string newOutputPath, bool deepCopy = false)
        => new PowerPointImageExport(Records, newOutputPath, ExportContext, MediaContext, _deckWriterFactory);

    /// <inheritdoc/>
    public override async Task Export(IExecutionStatus status)
    {
        var path = Path;
        FileManager.EnsureFolder(System.IO.Path.GetDirectoryName(path));
        // If this delete fails, the error is swallowed and the deck writer meets the old file.
        if (System.IO.File.Exists(path))
        {
            try
            {
                System.IO.File.Delete(path);
            }
            catch
            { }
        }

        var writer = ExportContext.ImageWriter
                  ?? throw new InvalidOperationException("The export has no image writer.");
        var settings = ExportContext.Settings.ImageWriterSettings;

        var slides = ImmutableArray.CreateBuilder<ImageSlide>(Records.Count);
        // Each record gets an equal slice of the render share, e.g. 4 records give 0.2125 each,
        // summing to 0.85; zero records give 0, which avoids dividing by zero.
        var each = Records.Count == 0 ? 0 : RenderShare / Records.Count;
        for (var i = 0; i < Records.Count; i++)
        {
            status.ThrowIfCancellationRequested();
            status.Message = $"Rendering '{Records[i]
                                              .Barcode}' ({i + 1:N0} of {Records.Count:N0})...";
            slides.Add(await writer.RenderLayers(Records[i], settings, status.ToRange(each)));
        }

        status.Message = "Writing the PowerPoint deck...";
        // Every slide is placed on the first slide's canvas; an empty deck falls back to
        // 1920x1080.
        var canvas = slides.Count > 0 ? slides[0]
                                          .Canvas : new SizeI(1920, 1080);
        var deck = new ImageDeck(settings.Aspect.IsEmpty ? Aspect.Ratio16x9 : settings.Aspect,
                                 canvas,
                                 slides.ToImmutable());
        await _deckWriterFactory()
             .Write(deck, path, status.ToRange(1.0f - RenderShare));
    }
}
