/*
 * Wraps an unused remark from an objections, responses or rulings file as a text-file status.
 * Summary and message both come from ToString, and path and file name come from the column's file.
 */
using OblaRo.IO;
using OblaRo.Reporting;

namespace OblaRo.ViewModels.Reporting;

public class ObjectionReportUnusedRemark(
    Remark                remark,
    ObjectionsColumnBase? column
) : ITextFileStatus
{
    /// <summary>
    /// A remark with an empty range shows its raw text. Otherwise the column type decides which
    /// kind of entry was not found, and a null or other column throws.
    /// </summary>
    public override string ToString()
    {
        if (Remark.Range.IsEmpty)
        {
            return Remark.Text;
        }
        var type = Column switch
        {
            ObjectionsColumn => "Designation",
            ResponsesColumn or RulingsColumn => "Objection",
            _ => throw new ArgumentOutOfRangeException(),
        };
        return $"{type} not found: {Remark.Range} ({Remark.DepositionId})";
    }

    public bool IsObjection => Column is ObjectionsColumn;

    public bool IsResponse => Column is ResponsesColumn;

    public bool IsRuling => Column is RulingsColumn;

    public ObjectionsColumnBase? Column { get; } = column;

    public Remark Remark { get; } = remark;

    public int? LineNumber => Remark?.SourceLineNumber;

    public string Summary => ToString();

    public string Message => ToString();

    public string Filename => System.IO.Path.GetFileName(Column?.FilePath ?? string.Empty);

    public string Path => Column?.FilePath ?? string.Empty;
}
