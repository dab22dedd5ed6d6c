/*
 * Adds the chosen export format to a record command's parameters.
 */
using OblaRo.IO.Export;

namespace OblaRo.Commands;

public class ExportCommandParameter : RecordCommandParameter, IExportCommandParameter
{
    public ExportFormat Format { get; set; }
}
