/*
 * Singleton print context, a canvas view-model context that also serves as the print view-model
 * context. Its main work splits a print session's jobs into pages, each holding up to the
 * template's columns times rows records. Page numbers and record indices carry across jobs, and a
 * slip sheet can separate jobs. It also picks render resolution and aspect for printing and
 * exposes the preview factory, print service and a page-info work operation.
 */
using OblaRo.Collections;
using OblaRo.Commands;
using OblaRo.Drawing;
using OblaRo.Extensions;
using OblaRo.Media;
using OblaRo.Models;
using OblaRo.Presentation.Composition;
using OblaRo.Services;
using OblaRo.Settings;
using OblaRo.Spatial;
using OblaRo.Threading;
using OblaRo.ViewModels;
using OblaRo.ViewModels.Printing;
using System;
using System.Collections.Generic;
using System.Linq;

namespace OblaRo.Printing;

[ServiceRegistration(CreationPolicy.Singleton, typeof(IPrintContext), typeof(IPrintViewModelContext))]
public class PrintContext : CanvasViewModelContext, IPrintViewModelContext, IPrintContext
{
  public PrintContext(Func<IPrintPreviewViewModel> printPreviewModelFactory,
                      IPrintService printService,
                      IWorkList workList,
                      Func<ITimelineViewModel> timelineModelFactory,
                      Func<ICanvasList, IPrintCanvasRenderer> canvasRendererFactory,
                      Func<IPresentationHost> hostFactory,
                      Func<IDragDropListener> dropListenerFactory,
                      Func<IUndoService> undoServiceFactory,
                      IClipboard clipboard,
                      INavigationService navigationService,
                      IMediaContext mediaContext,
                      IPrintDispatcher dispatcher,
                      ICommandManager commandManager,
                      IOblaRoContext oblaRoContext)
  : base(oblaRoContext.AppSettings.Presentation, workList, null, timelineModelFactory, canvasRendererFactory, hostFactory, null, dropListenerFactory, undoServiceFactory,
         clipboard, navigationService, mediaContext, dispatcher, commandManager, oblaRoContext)
  {
    PrintPreviewModelFactory = printPreviewModelFactory;
    PrintService = printService;
    // The work operation is created on the same work list that is passed to the base context.
    GetPageInfoOp = new WorkOperation("Get print page info", workList);
  }

  /// <summary>
  /// If jobIndex is set, only that job is paged, but numbering still starts at 1 and record index
  /// 0, so it never gets a leading slip sheet.
  /// </summary>
  public IReadOnlyArray<PrintJobPage> GetPageInfo(IPrintSession session, int? jobIndex, IExecutionStatus status)
  {
    IReadOnlyArray<IPrintJob> jobs = session.Jobs.ReadOnly;
    if (jobs.Count == 0)
      return ReadOnlyArray<PrintJobPage>.Empty;

    PrintSettings settings = session.Settings;
    List<PrintJobPage> pages = new();

    // Both counters go by ref into AddJobInfo so that numbering and record offsets continue from
    // one job into the next.
    int pageNumber = 1;
    int firstRecordIndex = 0;

    if (jobIndex != null)
      jobs = ReadOnlyArray.AsReadOnlyArrayOf<IPrintJob>(((IReadOnlyList<IPrintJob>)jobs)[jobIndex.Value]);

    foreach (var job in jobs)
      pages.AddRange(AddJobInfo(job, ref pageNumber, ref firstRecordIndex, session, status));

    return pages.AsReadOnlyArray();
  }

  /// <summary>
  /// For example, a 2 by 3 template holds 6 records, so 14 records become pages of 6, 6 and 2, with
  /// first record indices advancing by those counts.
  /// </summary>
  IReadOnlyArray<PrintJobPage> AddJobInfo(IPrintJob job, ref int pageNumber, ref int firstRecordIndex, IPrintSession session, IExecutionStatus status)
  {
    var records = job.Records;
    if (records.Count == 0) return ReadOnlyArray<PrintJobPage>.Empty;

    List<PrintJobPage> pages = new();

    var settings = session.Settings;
    int pageRecordCount = settings.Template.ColumnCount * settings.Template.RowCount;

    // firstRecordIndex is above zero only after an earlier job made pages, so the slip sheet goes
    // between jobs, never before the first, and takes no page number.
    if (firstRecordIndex > 0 && settings.IncludeSlipSheets)
    {
      pages.Add(new PrintJobPage(job));
    }

    List<IMediaRecord> rowRecords = new();

    for (int x = 0; x < records.Count; x++)
    {
      // Cancellation throws out of the loop, so any pages built so far are lost.
      status.ThrowIfCancellationRequested();

      // A full page is flushed only when the next record arrives, so the last page, full or
      // partial, is written by the block after the loop.
      if (rowRecords.Count == pageRecordCount)
      {
        // ToList copies the records, so the Clear below does not empty the page just created.
        var page = new PrintJobPage(rowRecords.ToList(), pageNumber++, firstRecordIndex, job);
        pages.Add(page);
        firstRecordIndex += rowRecords.Count;
        rowRecords.Clear();
      }

      rowRecords.Add(records[x]);
    }

    if (rowRecords.Count > 0)
    {
      var page = new PrintJobPage(rowRecords.ToList(), pageNumber++, firstRecordIndex, job);
      pages.Add(page);
      firstRecordIndex += rowRecords.Count;
    }

    return pages.AsReadOnlyArray();
  }
  protected override SizeI GetNearestResolution(Size pixelSize)
  {
    // The pixel size is converted as it is, with no snapping to a preset resolution.
    return pixelSize.ToSizeI();
  }
  protected override Aspect GetPreferredAspect(IReadOnlyArray<ICanvasViewModel> items)
  {
    // The aspect follows the last item's available size, and the base choice is used only when
    // there are no items.
    ICanvasViewModel? vm = items.LastOrDefault();
    return vm == null ? base.GetPreferredAspect(items) : vm.AvailableSize.Aspect;
  }
  protected override float MaxVerticalResolution => 600 * 11;
  protected Func<IPrintPreviewViewModel> PrintPreviewModelFactory { get; }
  public IPrintPreviewViewModel CreatePreviewModel() => PrintPreviewModelFactory.Invoke();
  public IPrintService PrintService { get; }
  public WorkOperation GetPageInfoOp { get; }
}
