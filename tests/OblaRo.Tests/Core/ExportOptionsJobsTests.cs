using OblaRo.Collections;
using OblaRo.Commands;
using OblaRo.Data;
using OblaRo.IO.Export;
using OblaRo.Models;
using OblaRo.Settings;
using OblaRo.ViewModels.IO;

namespace OblaRo.Tests.Core;

/// <summary>
/// The Export dialog's options as its check boxes set them: the exhibit list from the menu with a column unticked, and
/// a transcript exported as text with its line numbers unticked; the Export command runs behind its licence gate and
/// the written file is read back.
/// </summary>
[Collection(nameof(RecordLoading))]
public class ExportOptionsJobsTests
{
    /// <summary>Export from the menu in this format, the user setting the dialog's options as its check boxes do; gives the lines of the file written.</summary>
    static async Task<string[]> Export(ScriptImportJobsTests.Case c, ExportFormat format, Action<ExportViewModel> user, params IRecord[] records)
    {
        c.App.Navigation.Answer = dialog => dialog is ExportViewModel export ? RecordEditJobsTests.Accept(export, () => user(export)) : null;
        Assert.True((await c.App.Get<ScriptImportJobsTests.Export>().Run(new ExportCommandParameter { Format = format, Records = records.AsReadOnlyArray() }, c.Held)).IsCompleted);
        return File.ReadAllLines(Assert.Single(Directory.GetFiles(c.Held.CasePaths.ExportsFolder)));
    }

    [Fact]
    public async Task AnExhibitListWithItsNamesColumnUntickedListsTheMediaByIdOnly()
    {
        using var c = await ScriptImportJobsTests.Case.Open("Smith v Jones");
        // The contract given a name, as the record's properties save one.
        var contract = (await c.Held.Repository.Read(r => r.Select<Document>())).Single(d => d.Id == "Contract");
        contract.Name = "Purchase contract";
        await c.Held.Repository.Write(w => w.Save(contract));

        var list = await Export(c, ExportFormat.ExhibitList, export => export.IncludeNamesInExhibitList = false);

        Assert.Equal(["[Documents]", "Contract", "Photo", "", "[Video]", "Call", "Scene", ""], list);
    }

    [Fact]
    public async Task ATranscriptExportedAsTextWithLineNumbersUntickedHasNoLineNumbers()
    {
        using var c = await ScriptImportJobsTests.Case.Open("Smith v Jones");
        var (depo, lines) = await CaseJobsTests.ImportTranscript(c.App, c.Held);

        var text = await Export(c, ExportFormat.TranscriptsAsText, export => export.IncludeLineNumbersInTranscriptTextExport = false, depo);

        Assert.Equal(lines.Select(l => new string(' ', 13) + l.PrefixedText), text.Where(t => t.Contains("Question")));
    }

    [Fact]
    public async Task TwoDesignationListsExportedWithTheSingleFileChoiceSavedBeforeGoIntoOneFile()
    {
        using var c = await ScriptImportJobsTests.Case.Open("Smith v Jones");
        var (depo, lines) = await CaseJobsTests.ImportTranscript(c.App, c.Held);
        var first = await CaseJobsTests.Designate(c.App, c.Held, depo, lines, new PageLine(7, 3), new PageLine(7, 5));
        var second = await CaseJobsTests.Designate(c.App, c.Held, depo, lines, new PageLine(7, 10), new PageLine(7, 12));
        // Ticked at an earlier export; the user leaves the dialog as it opens.
        c.App.Get<IAppSettings>().Export.OutputSingleFile = true;

        var text = await Export(c, ExportFormat.DesignationScriptsAsText, _ => { }, first, second);

        Assert.Equal(["7 3 7 5", "7 10 7 12"], text.Where(l => l.StartsWith("7 ")));
    }
}
