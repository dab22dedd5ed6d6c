/*
 * Writes notebooks as a plain text listing. Each root notebook gets a tag line with its name,
 * followed by one line per barcode of the media records attached beneath it. One read-only
 * repository session is opened for the whole export and is used to load children on demand. The
 * IncludeSubnotebooks setting decides whether nested notebooks are walked recursively.
 */
using System.IO;
using OblaRo.Collections;
using OblaRo.Data;
using OblaRo.Models;

namespace OblaRo.IO.Export;

public class NotebooksTextExport : TextExport<Notebook>
{
    public NotebooksTextExport(IReadOnlyArray<Notebook> records, string outputPath, IExportContext exportContext)
        : base(records, outputPath, exportContext)
    {        
    }

    public bool IncludeSubnotebooks => ExportContext.Settings.IncludeSubnotebooks;        

    public override IExportToFile Clone(string newOutputPath, bool deepCopy = false)
    {
        return new NotebooksTextExport(Records, newOutputPath, ExportContext);
    }

    public override async Task Export(Threading.IExecutionStatus status)
    {
        // Only records without an attachment are roots. For example, from [A, B with an attached
        // image], only A gets an ID tag line.
        var notebooks = Records.Where(r => r.Attachment == null).ToReadOnly();
        
        var outputPath = Path;
        FileManager.EnsureFolder(System.IO.Path.GetDirectoryName(outputPath)!);

        using var repo = await ExportContext.Repository.OpenRead();
        // The file is overwritten, so exporting twice to the same path replaces the contents.
        using var writer = new StreamWriter(outputPath, append: false);
        
        foreach (var r in notebooks) {
            WriteTag("ID", r.Name, writer);
            await r.LoadChildren(repo);
            foreach (var cr in r.Children.ReadOnly) {
                await WriteDescendant(cr, writer, repo);
            }
        }
    }

    protected async Task WriteDescendant(Notebook descendant, TextWriter writer, IRepositoryReadContext repo)
    {
        // A descendant with a media-record attachment is a leaf. Its barcode is written, and its
        // children are never loaded.
        if (descendant.Attachment is IMediaRecord attachment) {
            writer.WriteLine(attachment.Barcode);
            return;
        }

        if (!IncludeSubnotebooks) {
            return;
        }

        await descendant.LoadChildren(repo);
        foreach (var d in descendant.Children.ReadOnly) {
            await WriteDescendant(d, writer, repo);
        }
    }

    protected void WriteTag(string tagName, string tagValue, TextWriter writer)
    {
        // For example, WriteTag("ID", "Trip", writer) writes the line [ID=Trip].
        writer.WriteLine($"[{tagName}={tagValue}]");
    }
    protected void WritePageLines(Limit limit, TextWriter writer)
    {
        writer.WriteLine($"{limit.FirstPageLine.Page} {limit.FirstPageLine.Line} {limit.LastPageLine.Page} {limit.LastPageLine.Line}");
    }
}
