/*
 * Integration tests that run Create Report end to end on a real case and read the PDFs it writes.
 * Each test opens a new case, imports a transcript and designates 7:3 to 7:5 through the
 * CaseJobsTests helpers, all in that order. It then sets app.Navigation.Answer before running the
 * command, because the command shows its dialog while it runs. The CoreApp also registers the DocX
 * reporting engine's assembly. The output is found in the case's reports folder and read back with
 * PdfPig.
 */
using OblaRo.Collections;
using OblaRo.Commands;
using OblaRo.IO;
using OblaRo.Models;
using OblaRo.Reporting;
using OblaRo.Services;
using OblaRo.Settings;
using OblaRo.Tests.Core;
using OblaRo.Threading;
using OblaRo.Transcripts;
using OblaRo.ViewModels.Reporting;
using UglyToad.PdfPig;

namespace OblaRo.Tests.Integrations;

/// <summary>Create Report for a designation list, as the program runs it behind its licence gate once its dialog is answered.</summary>
public class ReportJobsTests
{
    /// <summary>
    /// Exposes the protected ExecuteOverride so a test can await the command's own work directly,
    /// with a fresh ExecutionStatus for each run.
    /// </summary>
    private sealed class CreateReport(Func<ReportTypeSettings, ICaseContext, IReportContext> contexts, Func<ICaseContext, IDesignationsReportViewModel> designations,
        Func<ICaseContext, IObjectionReportViewModel> objections, ICommandContext context) : CreateReportCommand(contexts, designations, objections, context)
    {
        public Task<CommandResult> Run(ICreateReportCommandParameter p, ICaseContext c) => ExecuteOverride(p, c, new ExecutionStatus());
    }

    [Fact]
    public async Task CreateReportWritesTheDesignationAndTranscriptReportsWithTheirRows()
    {
        // The shell's part with the Office integration, as the program registers it.
        using var app = new CoreApp(builder => builder.Register(new[] { typeof(DocXReportingEngine).Assembly }.AsReadOnlyArray()));
        using var held = await app.OpenNewCase("Smith v Jones");
        var (depo, lines) = await CaseJobsTests.ImportTranscript(app, held);
        var script = await CaseJobsTests.Designate(app, held, depo, lines, new PageLine(7, 3), new PageLine(7, 5));
        // The dialog's settings start from their defaults, as when it appears; the user ticks both reports, the viewer off.
        app.Navigation.Answer = dialog =>
        {
            // Navigation.Answer sees every dialog the command opens; only the designations report
            // dialog is filled in, and any other gets null.
            if (dialog is not DesignationsReportViewModel vm)
                return null;
            vm.DesignationReportSettings.SetDefaults();
            vm.TranscriptReportSettings.SetDefaults();
            vm.IncludeDesignationReport = vm.IncludeTranscriptReport = true;
            vm.ShowInViewer = false;
            return DialogResult.Yes;
        };
        // The settings type in the parameter is what differs between the two tests; each test
        // answers the dialog type that goes with it.
        var settings = new DesignationReportSettings();
        settings.SetDefaults();
        var command = new CreateReport(app.Get<Func<ReportTypeSettings, ICaseContext, IReportContext>>(), app.Get<Func<ICaseContext, IDesignationsReportViewModel>>(),
            app.Get<Func<ICaseContext, IObjectionReportViewModel>>(), app.Get<ICommandContext>());

        var result = await command.Run(new CreateReportCommandParameter { Records = script.AsReadOnlyArrayOf<IRecord>(), Settings = settings }, held);

        // Passes the handled exception's text as the failure message, so a failed run shows why it
        // stopped.
        Assert.True(result.IsCompleted, result.HandledException?.ToString());
        var paths = Directory.GetFiles(held.CasePaths.ReportsFolder, "*.pdf");
        // Two files are expected, one for each report ticked in the dialog.
        Assert.Equal(2, paths.Length);
        // The designation report is told apart by its heading text; Single fails if that text
        // appears in both PDFs or in neither.
        var designationReport = paths.Select(Text).Single(t => t.Contains("DL1 - Doe designations"));
        foreach (var row in new[] { "7:3 - 7:5", "DL1.1", "7:3Q.  Question 3", "7:5Q.  Question 5" })
            Assert.Contains(row, designationReport);
        Assert.DoesNotContain("Question 6", designationReport);
        using var transcriptReport = PdfDocument.Open(paths.Single(p => !Text(p).Contains("DL1 - Doe designations")));
        var rows = transcriptReport.GetPage(2);
        Assert.Contains("7:1Q.  Question 1 about the contract?", rows.Text);
        Assert.Contains("7:25Q.  Question 25 about the contract?", rows.Text);
        var letters = rows.Letters;
        // Designated lines take their highlighter's colour; the others stay black.
        Assert.NotEqual(Colour(letters, "Question 1 "), Colour(letters, "Question 4 "));
        Assert.Equal(Colour(letters, "Question 1 "), Colour(letters, "Question 9 "));
    }

    [Fact]
    public async Task AnObjectionReportArrangedAsTheFullTranscriptListsTheObjectionsOfItsFile()
    {
        using var app = new CoreApp(builder => builder.Register(new[] { typeof(DocXReportingEngine).Assembly }.AsReadOnlyArray()));
        using var held = await app.OpenNewCase("Smith v Jones");
        var (depo, lines) = await CaseJobsTests.ImportTranscript(app, held);
        var script = await CaseJobsTests.Designate(app, held, depo, lines, new PageLine(7, 3), new PageLine(7, 5));
        var objections = Path.Combine(app.Folder, "objections.txt");
        // Writes one tab-separated row: the imported deposition's id, the range 7 3 to 7 5 that
        // matches the designation, the text Hearsay and the side D.
        File.WriteAllText(objections, $"{depo.Id}\t7\t3\t7\t5\tHearsay\tD\n");
        // The user's saved report: the designations of the first highlighter, the defendant's objections file against them,
        // each objection listed once, arranged as the full transcript; the dialog shows them, the objections column linked to
        // the designations (a change of the column list links them after it), and the user clicks Create Report.
        var settings = new ObjectionReportSettings();
        settings.SetDefaults();
        settings.FileType = FileType.Pdf;
        settings.ShowInViewer = false;
        settings.DesignationArrangement = DesignationArrangement.Transcript;
        settings.Columns = new ObjectionReportColumn[] { new DesignationsColumn { Header = "Designations", HighlighterIds = [app.Get<ITranscriptToolkit>().Highlighters[0].Id] },
            new ObjectionsColumn { Header = "Objections", ObjectingToColumnIndex = 0, FilePath = objections, AllowDuplicateObjections = false } }.AsReadOnlyArray();
        // Accept runs only after the view model has loaded both columns, an arrangement and column
        // 1's ObjectedTo link. SpinUntil returns false after 10000 ms, and the Assert then fails
        // the test.
        app.Navigation.Answer = dialog => dialog is ObjectionReportViewModel vm
            ? RecordEditJobsTests.Accept(vm, () => Assert.True(SpinWait.SpinUntil(() => vm.Columns.Count == 2 && vm.SelectedDesignationArrangement is not null && vm.Columns[1].ObjectedTo is not null, 10000)))
            : null;
        var command = new CreateReport(app.Get<Func<ReportTypeSettings, ICaseContext, IReportContext>>(), app.Get<Func<ICaseContext, IDesignationsReportViewModel>>(),
            app.Get<Func<ICaseContext, IObjectionReportViewModel>>(), app.Get<ICommandContext>());

        var result = await command.Run(new CreateReportCommandParameter { Records = script.AsReadOnlyArrayOf<IRecord>(), Settings = settings }, held);

        Assert.True(result.IsCompleted, result.HandledException?.ToString());
        // Assert.Single fails unless exactly one PDF was written.
        var report = Text(Assert.Single(Directory.GetFiles(held.CasePaths.ReportsFolder, "*.pdf")));
        // Question 4 lies strictly inside 7:3 to 7:5, so finding it shows the designated lines
        // between the ends are printed.
        Assert.Contains("Question 4 about the contract?", report);
        Assert.Contains("Hearsay", report);
    }

    /// <summary>
    /// Joins every letter's Value so a match index in the string can index the letter list. This
    /// mapping holds only while each letter is one character. It returns the colour of the match's
    /// first letter; a missing text gives index -1, and the indexer then throws.
    /// </summary>
    private static (double, double, double) Colour(IReadOnlyList<UglyToad.PdfPig.Content.Letter> letters, string text)
    {
        var all = string.Concat(letters.Select(l => l.Value));
        return letters[all.IndexOf(text, StringComparison.Ordinal)].Color.ToRGBValues();
    }

    /// <summary>
    /// Joins the text of every page with newlines, so a search covers the whole document.
    /// </summary>
    private static string Text(string pdf)
    {
        using var document = PdfDocument.Open(pdf);
        return string.Join("\n", document.GetPages().Select(p => p.Text));
    }
}
