using Autofac;
using DocumentFormat.OpenXml.Packaging;
using OblaRo.Collections;
using OblaRo.IO;
using OblaRo.Media;
using OblaRo.Reporting;
using OblaRo.Threading;
using OfficeOpenXml;
using static OblaRo.Tests.Integrations.SkiaIntegrationTests;
using Path = System.IO.Path;
using W = DocumentFormat.OpenXml.Wordprocessing;

namespace OblaRo.Tests.Integrations;

public sealed class MsOfficeIntegrationTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("OblaRo.Tests.").FullName;

    public void Dispose() => Directory.Delete(_folder, true);

    /// <summary>The Word and Excel integration's services, registered as the program registers them.</summary>
    private static IContainer Build()
    {
        var builder = new ContainerBuilder();
        builder.Register(typeof(EPPlusReportingEngine).Assembly);
        builder.RegisterInstance(Context());
        builder.RegisterInstance(Fake.Of<IMediaContext>(("FileManager", _ => new FileManager(null!, null!, null!, null!))));
        return builder.Build();
    }

    private static Task<string> Generate(IReportingEngine engine, string path) =>
        engine.Generate(new Report[] { DesignationListReport() }.AsReadOnlyArray(), path, new ExecutionStatus());

    /// <summary>
    /// Stacked, the sheet holds the column headers on row 1, then a row per transcript line (its
    /// page:line and prefixed text) with the objection starting beside the first line.
    /// </summary>
    [Fact]
    public async Task WritesTheExcelObjectionReportForADesignationList()
    {
        var requested = Path.Combine(_folder, "report.xlsx");

        var path = await Generate(Build().Resolve<IMsExcelReportingEngine>(), requested);

        Assert.Equal(requested, path);
        using var package = new ExcelPackage(new FileInfo(path));
        var sheet = package.Workbook.Worksheets["Report"];
        string Row(int row) => string.Join("|", Enumerable.Range(1, 4).Select(col => sheet.Cells[row, col].Text));
        Assert.Equal(["Designations|||Objections", "12:3|Q.  Where were you?||Re: [12:3-12:4]", "12:4|A.  At home.||Def Obj Hearsay", "|||"],
            Enumerable.Range(1, 4).Select(Row));
    }

    /// <summary>
    /// The Word report: a cover page with the title, then a table of the column headers, a heading
    /// row with the range and deposition, a row per transcript line, and the objection beside them.
    /// </summary>
    [Fact]
    public async Task WritesTheWordObjectionReportForADesignationList()
    {
        var path = await Generate(Build().Resolve<IMsWordReportingEngine>(), Path.Combine(_folder, "report.docx"));

        using var document = WordprocessingDocument.Open(path, false);
        var body = document.MainDocumentPart!.Document!.Body!;
        Assert.Equal("Smith Objections", body.Elements<W.Paragraph>().First().InnerText);
        var rows = body.Elements<W.Table>().Single().Elements<W.TableRow>()
            .Select(r => string.Join("|", r.Elements<W.TableCell>().Select(c => c.InnerText)))
            .ToArray();
        Assert.Equal(
            ["Designations|Objections", "12:3 - 12:4|SMITHJOHN|Re: [12:3-12:4]Def Obj Hearsay", "12:3|Q.  Where were you?|", "12:4|A.  At home.|"],
            rows);
    }

    /// <summary>
    /// A .docx of two sections, the second holding a table: the reader gives each section its
    /// paragraphs and tables, and the text with tabs for cells, line feeds for rows and a form feed
    /// for each section's properties.
    /// </summary>
    [Fact]
    public void ReadsAWordDocumentIntoSectionsAndText()
    {
        var path = Path.Combine(_folder, "transcript.docx");
        using (var created = WordprocessingDocument.Create(path, DocumentFormat.OpenXml.WordprocessingDocumentType.Document))
        {
            static W.Paragraph Para(string text) => new(new W.Run(new W.Text(text)));
            var ends = Para("Page one end");
            ends.PrependChild(new W.ParagraphProperties(new W.SectionProperties()));
            var table = new W.Table(new W.TableRow(
                new W.TableCell(Para("A")), new W.TableCell(Para("B"))));
            created.AddMainDocumentPart().Document = new W.Document(new W.Body(
                Para("Caption"), ends, table, Para("Last"), new W.SectionProperties()));
        }
        var document = Build().Resolve<Func<string, IWordDocument>>()(path);

        IReadOnlyArray<IWordDocumentSection> sections;
        string text;
        using (document.HoldReference(CancellationToken.None))
        {
            sections = document.GetSections(new ExecutionStatus());
            text = document.GetText(new ExecutionStatus());
        }

        Assert.Equal(2, sections.Count);
        Assert.Equal(["Caption", "Page one end"], sections[0].Paragraphs.Select(p => p.Text));
        Assert.Empty(sections[0].Tables);
        Assert.Equal(["A", "B", "Last"], sections[1].Paragraphs.Select(p => p.Text));
        Assert.Equal(["A", "B"], Assert.Single(Assert.Single(sections[1].Tables).Rows).Paragraphs.Select(p => p.Text));
        Assert.Equal("Caption\fPage one end\n\tA\tBLast\f", text);
        Assert.Null(document.GetText(new ExecutionStatus()));
    }
}
