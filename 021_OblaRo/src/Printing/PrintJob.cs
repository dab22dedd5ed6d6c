/*
 * Holds a print job's name, its media records and its print context, and a null record list is
 * stored as an empty one.
 */
using OblaRo.Collections;
using OblaRo.Models;
using System.Collections.Generic;

namespace OblaRo.Printing;

[ServiceRegistration(CreationPolicy.PerDependency, typeof(IPrintJob))]
public class PrintJob : IPrintJob
{
  public PrintJob(string name, IReadOnlyList<IMediaRecord>? records, IPrintContext printContext)
  {
    Name = name;
    // Paging reads Records.Count, so this substitution keeps a job without records from failing.
    Records = records ?? ReadOnlyArray<IMediaRecord>.Empty;
    PrintContext = printContext;
  }

  public string Name { get; init; }
  public IReadOnlyList<IMediaRecord> Records { get; init; }
  public IPrintContext PrintContext { get; init; }
}
