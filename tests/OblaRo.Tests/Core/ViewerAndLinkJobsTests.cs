using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Autofac;
using OblaRo.Collections;
using OblaRo.Data;
using OblaRo.Drawing;
using OblaRo.Examples.McpHost;
using OblaRo.Models;
using OblaRo.Services;
using OblaRo.Threading;
using OblaRo.Transcripts;
using OblaRo.ViewModels.Designations;
using OblaRo.ViewModels.Presentation;

namespace OblaRo.Tests.Core;

/// <summary>The viewer's transport buttons, the designation editor's links grid and the transcript viewer's citation and new
/// list, on the models the views bind.</summary>
[Collection(nameof(RecordLoading))]
public class ViewerAndLinkJobsTests
{
    /// <summary>The shell's presentation thread: work sent to it runs on the caller's thread.</summary>
    internal sealed class ShellPresentationThread : SynchronousDispatcher, IPresentationDispatcher;

    [Fact]
    public void TheViewersMuteButtonMutesAndUnmutesAndItsRateLabelShowsForARateOtherThanOne()
    {
        using var app = new CoreApp(shell =>
        {
            shell.RegisterType<ShellPresentationThread>().As<IPresentationDispatcher>().SingleInstance();
            // The shell's canvases and their hosts draw on screen: here they are absent.
            foreach (var absent in new[] { typeof(ICanvasRenderer), typeof(Presentation.Composition.IPresentationHost) })
                shell.Register(_ => DispatchProxy.Create(absent, typeof(ConsoleShell.Absent))).As(absent).ExternallyOwned();
        });
        var viewer = (ViewerViewModel)app.Get<IViewerViewModel>();
        var changed = new List<string?>();
        viewer.PropertyChanged += (_, e) => changed.Add(e.PropertyName);

        viewer.ToggleMute.Execute(null);
        Assert.True(viewer.IsMuted);
        viewer.ToggleMute.Execute(null);
        Assert.False(viewer.IsMuted);

        Assert.False(viewer.HasPlaybackRateVariance);
        viewer.SelectPlaybackRate(2f);
        Assert.True(viewer.HasPlaybackRateVariance);
        Assert.Contains(nameof(viewer.HasPlaybackRateVariance), changed);
    }

    [Fact]
    public async Task AnExhibitIdTypedIntoANewLinksLabelCellLinksTheExhibit()
    {
        using var app = new CoreApp();
        using var held = await app.OpenNewCase("Smith v Jones");
        var (depo, lines) = await CaseJobsTests.ImportTranscript(app, held, synced: true);
        await CaseJobsTests.Designate(app, held, depo, lines, new PageLine(7, 3), new PageLine(7, 5));
        var exhibit = held.Repository.CreateRecord<Document>();
        exhibit.Id = "EX1";
        Link link;
        using (var repo = await held.Repository.OpenReadWrite())
        {
            await repo.Save(exhibit);
            await repo.InsertChild(exhibit, 0, held.Repository.CreateRecord<Page>());
            var designation = Assert.Single(await repo.Select<Designation>());
            // Add Link's steps: a link at the designation's first line.
            link = await app.Get<ITranscriptToolkit>().InsertLink(designation, designation.GetDesignationLines()[0], null, false, false, false, false,
                designation.TimeRange.Begin, repo);
            await repo.CommitChanges();
        }
        // The editor's row for the link, and its Label cell's binding as the view writes it.
        var row = app.Get<ILinkViewModel>();
        row.Item = link;

        row.GetType().GetProperty(LabelCellPath())!.SetValue(row, "EX1");

        await WaitFor(() => link.Attachment is not null);
        // An exhibit's ID links its first page, as the editor's workaround says.
        var page = Assert.IsType<Page>(link.Attachment);
        Assert.Equal("EX1.1", page.Barcode);
        // The row saves the link a moment after it attaches the page.
        string? source = null;
        for (var i = 0; i < 100 && source is null; i++)
        {
            source = Assert.Single(await held.Repository.Read(r => r.Select<Link>())).SourceId;
            if (source is null) await Task.Delay(50);
        }
        Assert.Equal(page.DatabaseId.ToString(), source);
    }

    [Fact]
    public async Task TheTranscriptViewerCitesJohnDoeAsJDoeAndNamesAListMadeFromHisLinesDJ()
    {
        // The shell's navigation with its Media Bar, which the viewer reads its selection from, answering as the app's own does.
        var navigation = (PluginSamplesTests.SelectingNavigation)DispatchProxy.Create(typeof(INavigationService), typeof(PluginSamplesTests.SelectingNavigation));
        using var app = new CoreApp(shell =>
        {
            shell.RegisterInstance((INavigationService)navigation).ExternallyOwned();
            shell.RegisterType<DiagnosticsDialogJobsTests.ShellClipboard>().As<IClipboard>().SingleInstance();
        });
        navigation.Answer = dialog => app.Navigation.Answer?.Invoke(dialog);
        using var held = await app.OpenNewCase("Smith v Jones");
        await CaseJobsTests.ImportTranscript(app, held, synced: true);
        // The viewer shown: it loads the case's deposition on its own thread; the user selects 7:3 to 7:5.
        var viewer = (TranscriptViewerViewModel)app.Get<ITranscriptViewerViewModel>();
        viewer.ViewAttached(new object());
        viewer.ViewAppearing();
        viewer.ViewAppeared();
        await WaitFor(() => viewer.TranscriptLines.Count > 0);
        viewer.SelectedTranscriptLines.SetItems(viewer.TranscriptLines.Where(l => l.Item.Page == 7 && l.Item.Line is >= 3 and <= 5).ToReadOnly());

        viewer.CopyCitation();
        await viewer.CreateDesignationListFromSelection();

        Assert.EndsWith(" J Doe Dep. Tr. 7:3-7:5", ((DiagnosticsDialogJobsTests.ShellClipboard)app.Get<IClipboard>()).Text);
        Assert.Equal("DJ-703", Assert.Single(await held.Repository.Read(r => r.Select<DesignationScript>())).Id);
    }

    /// <summary>The path the designation editor's links grid binds its Label column to.</summary>
    private static string LabelCellPath([CallerFilePath] string source = "")
    {
        var view = XDocument.Load(Path.Combine(Path.GetDirectoryName(source)!, "../../../004_OblaRo/src/Views/Designations/DesignationEditorView.xaml"));
        var column = view.Descendants().Single(e => e.Name.LocalName == "DataGridTextColumn" && (string?)e.Attribute("Header") == "Label");
        return Regex.Match((string)column.Attribute("Binding")!, @"\{Binding (?:Path=)?([\w.]+)").Groups[1].Value;
    }

    private static async Task WaitFor(Func<bool> condition)
    {
        for (var i = 0; i < 100 && !condition(); i++)
            await Task.Delay(50);
    }
}
