/*
 * Builds PDF files in two ways. One way composes a new document with QuestPDF, where each input
 * image fills one page. The other assembles pages taken from existing PDFs using iTextSharp's
 * PdfCopy. Both write to the given output path and report through the caller's IExecutionStatus.
 */
using OblaRo.Media;
using OblaRo.Spatial;
using OblaRo.Threading;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using SkiaSharp;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace OblaRo.Services
{
  [ServiceRegistration(CreationPolicy.Singleton, typeof(IPdfBuilder))]
  public class QuestPdfBuilder :
    ServiceBase, IPdfBuilder
  {
    #region Construction
    public QuestPdfBuilder(Lazy<IOblaRoContext> oblaRoContext) : base(oblaRoContext)
    {
      // These are static QuestPDF settings, so constructing the service changes them for all
      // QuestPDF use in the process.
      QuestPDF.Settings.DocumentLayoutExceptionThreshold = 100000;
      QuestPDF.Settings.EnableCaching = true;
      QuestPDF.Settings.EnableDebugging = false;
    }
    #endregion
    #region IPdfBuilder
    public void Generate(
      IEnumerable<string> inputImagePaths, string outputPdfPath, Size? pageSize, IExecutionStatus status)
    {
      // Any extension on the requested path is replaced, so 'scan.tif' becomes 'scan.pdf'.
      var pdfPath = Path.ChangeExtension(outputPdfPath, ".pdf");
      IExecutionStatus docRange = status.ToRange(0.5f);
      // Each image adds an equal share, about 0.33 each for three images, and the assignment at
      // the end sets the range to complete anyway.
      var progressEach = 1f / inputImagePaths.Count();

      status.Message = $"Generating '{Path.GetFileName(pdfPath)}'";
      Document.Create(container =>
      {
        foreach (var imagePath in inputImagePaths)
        {
          container.Page(page =>
          {
            using var stream = new FileStream(imagePath, FileMode.Open);
            using SKImage skImage = SKImage.FromEncodedData(stream);
            var imageSize = new Aspect(skImage.Width, skImage.Height);
            PageSize pgSz;
            if (pageSize != null) pgSz = new PageSize(pageSize.Value.Width, pageSize.Value.Height);
            else
            {
              // Without an explicit size, pages are 792 points high (11 inches at 72 points per
              // inch), and the width is that height times the image's Aspect ratio.
              var pageHeight = 11f * 72;
              pgSz = new PageSize(imageSize.Ratio * pageHeight, pageHeight);
            }
            page.Size(pgSz);
            page.Content().Row(row =>
            {
              // FitArea scales the image to fit inside the page while keeping its proportions.
              row.RelativeItem().Image(imagePath, ImageScaling.FitArea);
            });
          });
          docRange.PercentComplete += progressEach;
        }
      }).GeneratePdf(pdfPath);

      docRange.PercentComplete = 1f;
    }

    public void Generate(
      IReadOnlyList<IEditablePdfPage> pages, string outputPdfPath, IExecutionStatus status)
    {
      using var newPdfStream = new FileStream(outputPdfPath, FileMode.Create, FileAccess.Write, FileShare.None);
      var newPdfDoc = new iTextSharp.text.Document();

      // CloseStream makes closing the copy also close the output file stream.
      var copy = new iTextSharp.text.pdf.PdfCopy(newPdfDoc, newPdfStream) {
        CloseStream = true
      };
      var importedPages = new iTextSharp.text.pdf.PdfImportedPage[pages.Count];
      // Records each page's output position, and ToDictionary throws if the same page object
      // appears twice.
      var pageIndexMap = pages.Select((p, i) => new { p, i }).ToDictionary(x => x.p, x => x.i);
      try
      {
        newPdfDoc.Open();
        // Grouping by path opens each source file once, while the index map restores the order of
        // the pages list.
        foreach (var outPgGrp in pages.GroupBy(p => p.Path))
        {
          // Cancellation is checked once per source file, not per page.
          status.CancellationToken.ThrowIfCancellationRequested();
          var reader = new iTextSharp.text.pdf.PdfReader(outPgGrp.Key);
          try
          {
            foreach (var pg in outPgGrp)
            {
              if (!pageIndexMap.TryGetValue(pg, out int outPgInd))
                OblaRo.Guard.ThrowUnexpected();
              var pageNo = pg.PageNumber;
              var imported = copy.GetImportedPage(reader, pageNo);
              importedPages[outPgInd] = imported;
            }
          }
          finally
          {
            reader.Close();
          }
        }
        // A null slot means no page was imported for that position.
        foreach (var importedPage in importedPages)
        {
          if (importedPage == null)
            OblaRo.Guard.ThrowUnexpected("Page is null in new pages collection.");
          copy.AddPage(importedPage);
        }
      }
      finally
      {
        copy.Close();
        newPdfDoc.Close();
      }
    }
    #endregion
  }
}
