/*
 * Checks whether records are valid, then asynchronously builds an array of reports from case
 * records.
 */
using System.Threading.Tasks;
using OblaRo.Collections;
using OblaRo.Models;

namespace OblaRo.Reporting;

public interface IReportFactory
{
    bool HasValidRecords(IReadOnlyArray<IRecord> records);
    Task<IReadOnlyArray<Report>> Create(IReadOnlyArray<ICaseRecord> records);
}
