using Autofac;
using DocumentFormat.OpenXml.Packaging;
using OblaRo.Collections;
using OblaRo.Data;
using OblaRo.IO;
using OblaRo.Media;
using OblaRo.Models;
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
    /// Arranged as a transcript, the Excel block's heading row shows the designation's running
    /// time in whole minutes and seconds.
    /// </summary>
    [Fact]
    public async Task WritesTheRunningTimeInTheExcelReportArrangedAsATranscript()
    {
        var report = DesignationListReport();
        report.DesignationArrangement = DesignationArrangement.Transcript;
        var designation = ((ObjectionReportDesignations)report.Elements[0]).Designations[0];
        designation.Designation = new Designation(Fake.Of<IDataContext>());
        designation.Designation.Limit = designation.Designation.CreateLimit();
        designation.Designation.Limit.SetEndTime(TimeSpan.FromSeconds(165));

        var path = await Build().Resolve<IMsExcelReportingEngine>().Generate(new Report[] { report }.AsReadOnlyArray(),
            Path.Combine(_folder, "report.xlsx"), new ExecutionStatus());

        using var package = new ExcelPackage(new FileInfo(path));
        Assert.Equal("2:45", package.Workbook.Worksheets["Report"].Cells[2, 3].Text);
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
    /// A block whose last designation has no transcript lines still covers its own rows, so the
    /// next block starts below them; each footer's page number is a PAGE field.
    /// </summary>
    [Fact]
    public async Task WritesTheWordReportBlockAfterOneEndingInAnEmptyDesignation()
    {
        var report = DesignationListReport();
        var first = (ObjectionReportDesignations)report.Elements[0];
        var designation = first.Designations[0];
        first.Designations.Add(new ObjectionReportDesignation { Column = first.Column, Deposition = first.Deposition, Highlighter = designation.Highlighter });
        var next = new ObjectionReportDesignation { Column = first.Column, Deposition = first.Deposition, Highlighter = designation.Highlighter };
        next.Lines.Add(new TranscriptLine { Page = 13, Line = 1, Prefix = "Q", Text = "And then?" });
        var second = new ObjectionReportDesignations { Column = first.Column, Deposition = first.Deposition, PageLineRange = new PageLineRange(13, 1, 13, 1) };
        second.Designations.Add(next);
        report.Elements.Add(second);

        var path = await Build().Resolve<IMsWordReportingEngine>().Generate(new Report[] { report }.AsReadOnlyArray(),
            Path.Combine(_folder, "report.docx"), new ExecutionStatus());

        using var document = WordprocessingDocument.Open(path, false);
        var rows = document.MainDocumentPart!.Document!.Body!.Elements<W.Table>().Single().Elements<W.TableRow>()
            .Select(r => string.Join("|", r.Elements<W.TableCell>().Select(c => c.InnerText)))
            .ToArray();
        Assert.Equal(
            ["Designations|Objections", "12:3 - 12:4|SMITHJOHN|Re: [12:3-12:4]Def Obj Hearsay", "12:3|Q.  Where were you?|", "12:4|A.  At home.|",
                "13:1 - 13:1|SMITHJOHN|", "13:1|Q.  And then?|"],
            rows);
        var footers = document.MainDocumentPart.FooterParts.Select(f => f.Footer!).Where(f => f.Descendants<W.FieldChar>().Any()).ToArray();
        Assert.Equal(2, footers.Length);
        Assert.All(footers, f => Assert.Equal("PAGE", f.Descendants<W.FieldCode>().Single().Text));
    }

    /// <summary>
    /// A reference on a Word file that does not exist reads as an empty document, and a file that
    /// failed to load is loaded by the next reference once it is readable.
    /// </summary>
    [Fact]
    public void ReadsAMissingOrOnceUnreadableWordDocument()
    {
        var open = Build().Resolve<Func<string, IWordDocument>>();
        var missing = open(Path.Combine(_folder, "missing.docx"));
        using (missing.HoldReference(CancellationToken.None))
        {
            Assert.Empty(missing.GetSections(new ExecutionStatus()));
            Assert.Empty(missing.GetParagraphs(new ExecutionStatus()));
            Assert.Empty(missing.GetTables(new ExecutionStatus()));
            Assert.Equal("", missing.GetText(new ExecutionStatus()));
        }

        var path = Path.Combine(_folder, "late.docx");
        File.WriteAllText(path, "not yet a document");
        var document = open(path);
        Assert.ThrowsAny<Exception>(() => document.HoldReference(CancellationToken.None));
        File.Delete(path);
        using (var created = WordprocessingDocument.Create(path, DocumentFormat.OpenXml.WordprocessingDocumentType.Document))
            created.AddMainDocumentPart().Document = new W.Document(new W.Body(new W.Paragraph(new W.Run(new W.Text("Caption")))));
        using (document.HoldReference(CancellationToken.None))
            Assert.Equal(["Caption"], document.GetParagraphs(new ExecutionStatus()).Select(p => p.Text));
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
