using Autofac;
using OblaRo.Collections;
using OblaRo.Commands;
using OblaRo.Data;
using OblaRo.IO.Import;
using OblaRo.Models;
using OblaRo.Services;
using OblaRo.Settings;
using OblaRo.ViewModels.IO;
using OblaRo.ViewModels.MediaRegistration;
using SkiaSharp;

namespace OblaRo.Tests.Core;

/// <summary>
/// Add Media's Bates number conflict dialog, raised by the dialog's Yes as its button does, and Import Media Names with a
/// custom delimiter typed in its dialog; the commands run behind their licence gate.
/// </summary>
[Collection(nameof(RecordLoading))]
public class MediaBatesAndNamesJobsTests
{
    /// <summary>A media folder of page images named by these Bates numbers.</summary>
    static string Pages(CoreApp app, string folder, params string[] bates)
    {
        var pages = Directory.CreateDirectory(Path.Combine(app.Folder, "media", folder)).FullName;
        using var bitmap = new SKBitmap(64, 48);
        foreach (var number in bates)
            File.WriteAllBytes(Path.Combine(pages, number + ".png"), bitmap.Encode(SKEncodedImageFormat.Png, 100).ToArray());
        return pages;
    }

    [Fact]
    public async Task PagesNamedByBatesNumbersTheCaseHoldsAreListedAndCancelAddsNothingWhileYesAddsThem()
    {
        using var app = await RecordLoadingTests.MediaApp(b => b.RegisterType<RecordLoadingTests.AddMedia>());
        using var held = await app.OpenNewCase("Smith v Jones");
        // The user has ticked "file names are Bates numbers".
        app.Get<IAppSettings>().MediaRegistration.FilenamesAreBates = true;
        List<string[]> listed = [];
        var button = DialogResult.Cancel;
        app.Navigation.Answer = dialog => dialog switch
        {
            IMediaRegistrationViewModel add => RecordEditJobsTests.Accept(add, () => { }),
            BatesConflictDialogViewModel bates => RecordEditJobsTests.Accept(bates, () => listed.Add([.. bates.BatesNumbers]), button),
            _ => null,
        };
        var command = app.Get<RecordLoadingTests.AddMedia>();
        Task<CommandResult> Add(string folder) => command.Run(new RegisterMediaParameter(folder.AsReadOnlyArrayOf()), held);
        async Task<string[]> Documents() => (await held.Repository.Read(r => r.Select<Document>())).Select(d => d.Id).Order().ToArray();

        Assert.True((await Add(Pages(app, "PX1", "ABC0001", "ABC0002"))).IsCompleted);
        Assert.Empty(listed);
        var second = Pages(app, "PX2", "abc0002", "ABC0003");
        Assert.False((await Add(second)).IsCompleted);
        Assert.Equal(["PX1"], await Documents());
        button = DialogResult.Yes;
        Assert.True((await Add(second)).IsCompleted);

        Assert.Equal([["ABC0002"], ["ABC0002"]], listed);
        Assert.Equal(["PX1", "PX2"], await Documents());
    }

    [Fact]
    public async Task NamesDelimitedByAHashImportWithCustomAndTheDialogOpensAgainOnCustom()
    {
        using var c = await ScriptImportJobsTests.Case.Open("Smith v Jones");
        string? shown = null;
        // The user picks Custom in the delimiter list and types '#' in the box it shows.
        Func<object, object?> custom = dialog => dialog is ImportMediaNameBatesViewModel names ? RecordEditJobsTests.Accept(names, () =>
        {
            shown = $"{names.SelectedDelimiter?.Name} {names.CustomDelimiter}";
            names.SelectedDelimiter = names.Settings.DelimiterOptions.Single(o => o.Name == "Custom");
            names.CustomDelimiter = "#";
        }) : null;

        Assert.Empty(await c.ImportFile(ImportFormat.MediaNames, "names.txt", ["Contract#Purchase contract", "Photo#Site photo"], custom));
        Assert.Empty(await c.ImportFile(ImportFormat.MediaNames, custom));

        Assert.Equal("Custom #", shown);
        var documents = await c.Held.Repository.Read(r => r.Select<Document>());
        Assert.Equal(["Purchase contract", "Site photo"], documents.OrderBy(d => d.Id).Select(d => d.Name));
    }
}
