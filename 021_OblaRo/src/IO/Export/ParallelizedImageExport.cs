/*
 * Renders PDF pages to image files, pairing Page records with output paths by position. Export
 * runs ExportInternal as a task. Pairs are grouped by parent document, so each document's PDF is
 * fetched once and its pages are rendered in parallel. Each rendered page updates the shared
 * status message and percentage.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using OblaRo.Collections;
using OblaRo.Extensions;
using OblaRo.Media;
using OblaRo.Models;
using OblaRo.Threading;

namespace OblaRo.IO.Export;

public class ParallelizedImageExport : IExport {
    public ParallelizedImageExport(IMediaRecord[] records, string[] outputPaths, IExportContext exportContext, IMediaContext mediaContext) {
        ExportContext = exportContext;
        MediaContext = mediaContext;
        Records = records;
        OutputPaths = outputPaths;
    }

    public Task Export(IExecutionStatus status) => TaskHelper.InvokeAndReturnAsTask(ExportInternal, status);
    private void ExportInternal(IExecutionStatus status) {
        // Output image height in pixels: a Scale of 2 gives 2160, cast to int when saving.
        var verticalRez = ExportContext.Settings.ImageWriterSettings.Scale * 1080f;
        var itemCount = Records.Length;
        // Zip stops at the shorter sequence, so surplus Page records or paths are dropped.
        var dict = Records.OfType<Page>().Zip(OutputPaths, (a, b) => Tuple.Create(a, b)).GroupBy(r => r.Item1.Parent).ToReadOnlyDictionary();
        // Per-record progress share, counted over all records; 4 records give 0.25 each.
        var pageEach = 1f / itemCount;
        var pageProgress = 0;
        foreach (var kvp in dict) {
            var document = kvp.Key;
            var tuples = kvp.Value;
            var pdf = MediaContext.MediaProvider.GetImageablePdfDocument(document.GetAbsoluteFilePath(), true);
            using (pdf.HoldReference()) {
                // Checked once per document before its pages start; GetPage also receives the
                // token.
                status.ThrowIfCancellationRequested();
                Parallel.For(0, tuples.Count, i => {
                    status.Message = $"Exporting '{document.Id}' ({++pageProgress:N0} of {tuples.Count:N0})...";
                    var outputPath = tuples[i].Item2;
                    var pageNumber = tuples[i].Item1.GetPageNumberInFile();
                    pdf.GetPage(pageNumber, status.CancellationToken).Save(outputPath, (int)verticalRez);
                    status.PercentComplete = pageEach * pageProgress;
                });
            }
        }
    }

    public IExportContext ExportContext { get; }
    public IMediaContext MediaContext { get; }
    public IMediaRecord[] Records { get; }
    public string[] OutputPaths { get; }
    public string DisplayName => "Export Images";
}
