/*
 * Tests transcript import at three levels. It parses generated text directly with
 * TranscriptImportEngine and inspects the best result. It runs a full import through the import
 * context of an open case, with the transcript info dialog answered. It also calls the title
 * scanner and the SubRip import on their own. TwoPages makes page-numbered text that the other
 * tests trim or edit to reach each case. Parse turns raw lines into a source document and parses
 * it without status reporting.
 */
using OblaRo.Collections;
using OblaRo.Data;
using OblaRo.IO.Import;
using OblaRo.IO.Import.Transcripts;
using OblaRo.Models;
using OblaRo.Services;
using OblaRo.Settings;
using OblaRo.Threading;
using OblaRo.ViewModels.Designations;

namespace OblaRo.Tests.Core;

public class TranscriptImportTests
{
    /// <summary>Two numbered pages of 25 lines, each headed "Page n", split by a form feed.</summary>
    private static List<string> TwoPages(int firstPage)
    {
        var raw = new List<string>();
        for (int page = 0; page < 2; page++)
        {
            if (page > 0)
                raw.Add("\f");
            // The page header is indented by 20 spaces.
            raw.Add($"                    Page {firstPage + page}");
            for (int line = 1; line <= 25; line++)
                raw.Add($"{line,2}      Q.   Question {page}-{line} about the contract?");
        }

        return raw;
    }

    private static TranscriptEngineResult Parse(IEnumerable<string> raw) =>
        new TranscriptImportEngine().Parse(
            new TranscriptSourceDocument { Lines = TextTranscriptSourceReader.ToSourceLines(raw) },
            ExecutionStatus.None);

    [Fact]
    public void PageLineTranscriptKeepsItsPrintedPagesAndLines()
    {
        var best = Parse(TwoPages(firstPage: 7)).Best!;

        Assert.False(best.StructureIsFabricated);
        Assert.Equal(25, best.LinesPerPage);
        Assert.Equal(50, best.Lines.Count);
        // The printed numbers are kept: the first line is 7:1, not renumbered from page 1.
        Assert.Equal((7, 1), (best.Lines[0].Page, best.Lines[0].Line));
        Assert.Equal((8, 25), (best.Lines[^1].Page, best.Lines[^1].Line));
        // The printed "Q." becomes the prefix "Q", and the question text follows it.
        Assert.Equal("Q", best.Lines[0].Prefix);
        Assert.StartsWith("Question 0-1", best.Lines[0].Text);
    }

    [Fact]
    public void UnnumberedTextContinuesTheLineBeforeIt()
    {
        var raw = TwoPages(firstPage: 1);
        raw.Insert(raw.IndexOf(raw.First(l => l.StartsWith(" 3 "))), "             and the lease?");
        var best = Parse(raw).Best!;

        Assert.Equal(50, best.Lines.Count);
        Assert.EndsWith("and the lease?", best.Lines[1].Text);
        Assert.Equal(3, best.Lines[2].Line);
    }

    [Fact]
    public void ALineNumberThatRestartsOpensTheNextPage()
    {
        // With the form feeds and headers gone, only the line numbers mark pages; the 26th line,
        // at index 25, restarts at 1 and so begins page 2.
        var raw = TwoPages(firstPage: 1).Where(l => l != "\f" && !l.Contains("Page")).ToList();
        var best = Parse(raw).Best!;

        Assert.Equal(2, best.Lines[25].Page);
        Assert.Equal(1, best.Lines[25].Line);
    }

    [Fact]
    public async Task AShortLastPageKeepsTheTextTranscriptsLinesPerPage()
    {
        using var app = new CoreApp();
        using var held = await app.OpenNewCase("Smith v Jones");
        // The tuple's assignments run left to right, marking the transcript as a deposition and
        // naming the deponent, and Item4 hands back Yes; any other dialog gets null.
        app.Navigation.Answer = dialog => dialog is IEditTranscriptInfoViewModel info
            ? (info.IsNonDepoTranscript = false, info.DeponentFirstName = "John", info.DeponentLastName = "Doe", DialogResult.Yes).Item4 : null;
        var path = Path.Combine(app.Folder, "transcript.txt");
        // Page 7 holds 25 lines, the last page 8 only 20.
        File.WriteAllLines(path, TwoPages(firstPage: 7).SkipLast(5));
        var import = app.Get<Func<ImportSettings, ICaseContext, IImportContext>>()(app.Get<IAppSettings>().Import.Clone(true), held);
        var status = new ExecutionStatus();
        await import.Import(import.CreateImports(ImportFormat.Transcripts, new[] { path }.AsReadOnlyArray(), null), status);

        // Any import errors are joined into the failure message.
        Assert.False(status.HasErrors, string.Join("; ", status.Exceptions));
        var depo = Assert.Single(await held.Repository.Read(async r =>
        {
            var depos = await r.Select<Deposition>();
            // Associated records are loaded so that Transcript is filled before it is checked.
            await r.LoadAssociatedRecords(depos);
            return depos;
        }));
        Assert.Equal(25, depo.Transcript!.LinesPerPage);
    }

    [Fact]
    public async Task AnUnnumberedTextTranscriptIsOfferedAsADeposition()
    {
        using var app = new CoreApp();
        using var held = await app.OpenNewCase("Smith v Jones");
        bool? offeredAsNonDepo = null;
        // ??= records only the value the first dialog offered, and later dialogs do not overwrite
        // it.
        app.Navigation.Answer = dialog => dialog is IEditTranscriptInfoViewModel info
            ? (offeredAsNonDepo ??= info.IsNonDepoTranscript, info.DeponentFirstName = "John", info.DeponentLastName = "Doe", DialogResult.Yes).Item4 : null;
        var path = Path.Combine(app.Folder, "transcript.txt");
        // Forty lines with no page or line numbers, alternating between Speaker 1 and Speaker 0.
        File.WriteAllLines(path, Enumerable.Range(1, 40).Select(i => $"Speaker {i % 2}: sentence number {i} of the hearing."));
        var import = app.Get<Func<ImportSettings, ICaseContext, IImportContext>>()(app.Get<IAppSettings>().Import.Clone(true), held);
        await import.Import(import.CreateImports(ImportFormat.Transcripts, new[] { path }.AsReadOnlyArray(), null), new ExecutionStatus());

        // Assert.False on a bool? fails on null too, so this also fails if the dialog was never
        // shown.
        Assert.False(offeredAsNonDepo);
    }

    [Fact]
    public void TextWithoutNumbersIsReflowedIntoMadeUpPages()
    {
        var raw = Enumerable.Range(1, 40).Select(i => $"Speaker {i % 2}: sentence number {i} of the hearing.");
        var best = Parse(raw).Best!;

        // Without numbers the pages are made up, and the parse keeps the inputs it reflowed.
        Assert.True(best.StructureIsFabricated);
        Assert.NotNull(best.ReflowInputs);
    }

    [Fact]
    public void TheDeponentsLastNameIsNotTheMonthOfTheDateAfterIt()
    {
        var title = TranscriptTitleScanner.Scan(
            new TranscriptSourceDocument { Lines = TextTranscriptSourceReader.ToSourceLines(["Deposition of: John Smith August 17, 2021"]) },
            "transcript.txt");

        // Only "John Smith" is taken as the name, and "August" is not read as the last name.
        Assert.Equal(("John", "Smith"), (title.DeponentFirstName, title.DeponentLastName));
    }

    [Fact]
    public async Task ASubRipFileMissingACueNumberKeepsTheCuesAfterItAndAddsNoEmptyLine()
    {
        using var app = new CoreApp();
        using var held = await app.OpenNewCase("Smith v Jones");
        var path = Path.Combine(app.Folder, "doe.srt");
        // The cues are numbered 1, 2 and 4, with number 3 missing; cue 4 starts at 4.5 seconds.
        File.WriteAllLines(path, ["1", "00:00:01,000 --> 00:00:02,000", "One", "", "2", "00:00:02,000 --> 00:00:03,000", "Two", "",
            "4", "00:00:04,500 --> 00:00:05,000", "Four", ""]);
        var context = app.Get<Func<ImportSettings, ICaseContext, IImportContext>>()(app.Get<IAppSettings>().Import.Clone(true), held);

        var lines = new TranscriptsSubRipImport(path, context).LoadLines(ExecutionStatus.None);

        // Three texts in order, with no empty line standing in for the missing cue.
        Assert.Equal(["One", "Two", "Four"], lines.Select(l => l.Text.Trim()));
        // The last line takes the start time of cue 4, 00:00:04,500.
        Assert.Equal(TimeSpan.FromSeconds(4.5), lines[^1].TranscriptVideoTime);
    }
}
