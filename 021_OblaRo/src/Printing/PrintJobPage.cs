/*
 * One printed page of a job: either a run of records with its page number and first record index,
 * or a slip sheet with no records.
 */
using OblaRo.Collections;
using OblaRo.Extensions;
using OblaRo.Models;
using System;
using System.Collections.Generic;

namespace OblaRo.Printing;

public class PrintJobPage
{
  /// <summary>
  /// Slip sheets use -1 for page number and first record index because they take no page position.
  /// </summary>
  public PrintJobPage(IPrintJob printJob)
    : this(Array.Empty<IMediaRecord>(), -1, -1, printJob)
  {
  }

  public IReadOnlyList<IMediaRecord> Records { get; } = Array.Empty<IMediaRecord>();

  public PrintJobPage(IReadOnlyList<IMediaRecord>? records, int pageNumber, int firstRecordIndex, IPrintJob printJob)
  {
    Records = records ?? ReadOnlyArray<IMediaRecord>.Empty;
    PageNumber = pageNumber;
    FirstRecordIndex = firstRecordIndex;
    Job = printJob;
  }

  /// <summary>
  /// Page number and first record index are ignored, so pages match on record sequence, slip-sheet
  /// status and the same job reference.
  /// </summary>
  public bool IsEquivalent(PrintJobPage other) => Records?.IsSequenceEquivalent(other?.Records) == true &&
                                                  IsSlipSheet == other?.IsSlipSheet &&
                                                  Job == other?.Job;
  public IPrintContext PrintContext => Job.PrintContext;
  public IPrintJob Job { get; }
  public bool IsSlipSheet => Records.Count == 0;
  public int PageNumber { get; }
  public int FirstRecordIndex { get; }
}
