using System.ComponentModel;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Xml.Linq;
using Autofac;
using OblaRo.Collections;
using OblaRo.Data;
using OblaRo.Models;
using OblaRo.Services;
using OblaRo.Threading;
using OblaRo.Transcripts;
using OblaRo.ViewModels.Designations;

namespace OblaRo.Tests.Core;

/// <summary>
/// Sync &amp; Edit Transcripts' Find and Go To boxes, and the designation editor's play, preview and Save Text buttons, each
/// through the member its view binds or the call its button's handler makes.
/// </summary>
[Collection(nameof(RecordLoading))]
public class DesignationViewJobsTests
{
    /// <summary>The core with the shell's canvas parts absent, as the syncher and the editor draw on screen.</summary>
    static Task<CoreApp> App() => RecordLoadingTests.MediaApp(shell =>
    {
        shell.RegisterType<NavigationJobsTests.ShellPresentationThread>().As<Threading.IPresentationDispatcher>().SingleInstance();
        shell.Register(_ => DispatchProxy.Create<Drawing.ICanvasRenderer, Examples.McpHost.ConsoleShell.Absent>()).ExternallyOwned();
        shell.Register(_ => DispatchProxy.Create<Presentation.Composition.IPresentationHost, AnnotationSaveJobsTests.IdleHost>()).ExternallyOwned();
    });

    /// <summary>Text typed into the named box of a view, set on the view model along the path its Text binding names, converted as a binding converts it.</summary>
    static void Type(object model, string view, string box, string text, [CallerFilePath] string source = "")
    {
        var xaml = XDocument.Load(Path.Combine(Path.GetDirectoryName(source)!, "../../../004_OblaRo/src/Views", view));
        var binding = (string?)xaml.Descendants().Single(e => (string?)e.Attribute(XName.Get("Name", "http://schemas.microsoft.com/winfx/2006/xaml")) == box).Attribute("Text");
        Assert.NotNull(binding);
        var path = binding.Split(' ', ',', '}')[1].Split('.');
        foreach (var name in path[..^1])
            model = model.GetType().GetProperty(name)!.GetValue(model)!;
        var property = model.GetType().GetProperty(path[^1])!;
        property.SetValue(model, TypeDescriptor.GetConverter(property.PropertyType).ConvertFromInvariantString(text));
    }

    [Fact]
    public async Task FindAllInTheSyncherFindsTheTypedTextAndGoToShowsTheTypedPage()
    {
        using var app = await App();
        using var held = await app.OpenNewCase("Smith v Jones");
        await CaseJobsTests.ImportTranscript(app, held);
        // Sync & Edit Transcripts shown, the deposition picked from its drop-down.
        var syncher = (TranscriptSyncherViewModel)app.Get<Func<ICaseContext, ITranscriptSyncherViewModel>>()(held);
        syncher.ViewAttached(new object());
        syncher.ViewAppearing();
        syncher.ViewAppeared();
        await ViewActionJobsTests.Until(() => syncher.Depositions.Count == 1);
        syncher.Depositions[0].IsSelected = true;
        await ViewActionJobsTests.Until(() => syncher.TranscriptLines.Count == 25 && !syncher.IsLoading);
        const string view = "Designations/TranscriptSyncherView.xaml";

        Type(syncher, view, "SearchText", "question 12");
        syncher.FindAll();

        var match = Assert.Single(syncher.Transcript.SearchResults.ReadOnly);
        Assert.Equal("7:12", match.Lines[0].PageLine);
        Assert.Equal("Found 1 match for 'question 12'.", syncher.Transcript.SearchStatus);
        syncher.FindNext();
        Assert.Equal("7:12", syncher.TranscriptTopLine?.PageLine);
        Type(syncher, view, "GoToText", "7");
        syncher.GoToSelectedPage();
        Assert.Equal("7:01", syncher.TranscriptTopLine?.PageLine);
        // Harmless mistakes: a page the transcript doesn't have leaves the lines where they are; text it doesn't hold finds nothing.
        Type(syncher, view, "GoToText", "9");
        syncher.GoToSelectedPage();
        Assert.Equal("7:01", syncher.TranscriptTopLine?.PageLine);
        Type(syncher, view, "SearchText", "lease");
        syncher.FindAll();
        Assert.Empty(syncher.Transcript.SearchResults.ReadOnly);
    }

    [Fact]
    public async Task TheDesignationEditorPlaysItsDesignationAndSavesEditedText()
    {
        using var app = await App();
        var held = await app.OpenNewCase("Smith v Jones");
        var (depo, lines) = await CaseJobsTests.ImportTranscript(app, held, synced: true);
        var list = await CaseJobsTests.Designate(app, held, depo, lines, new PageLine(7, 3), new PageLine(7, 5));
        var editor = (DesignationEditorViewModel)app.Get<IDesignationEditorViewModel>();
        await list.LoadChildren(held.Repository);
        // The media tree's selection of the list's scene, which the editor shows with its scrolling text.
        app.Get<IOblaRoContext>().AppMessenger.Send(new OblaRo.Messaging.RecordSelectionChangedMessage(list.Children.ReadOnly.First().AsReadOnlyArrayOf<IRecord>()));
        await ViewActionJobsTests.Until(() => editor.ActiveRecordSet.Designation is not null && !editor.IsBusy && editor.DesignationLines.Count == 3);
        var timeline = editor.TimelineModel.Timeline;

        // Play/Pause plays the designation from its start to its stop; pressed again, it pauses.
        editor.PlayDesignation();
        Assert.True(timeline.IsPlaying);
        Assert.Equal(editor.ActiveRecordSet.Designation!.TimeRange, timeline.CueRange);
        editor.PlayDesignation();
        await ViewActionJobsTests.Until(() => !timeline.IsPlaying);
        // The transcript names a video the case doesn't hold: Preview Start has no video to tune and plays nothing.
        Assert.True(editor.SelectedDesignationVideoIsMissing);
        await editor.PreviewDesignationStart();
        Assert.False(timeline.IsPlaying);

        // The first line's text edited in its box, then Save Text; the lines left as they were are not saved as edits.
        Assert.Equal("7:03", editor.DesignationLines[0].PageLine);
        editor.DesignationLines[0].Item.Text = "Question 3 about the lease?";
        await editor.SaveText();

        var cases = app.Get<ICaseProvider>();
        var folder = held.CasePaths.CaseFolder;
        held.Dispose();
        await cases.CloseCase();
        Assert.True(await cases.OpenCase(folder, ExecutionStatus.None));
        Assert.True(cases.TryHold(out var reopened));
        using var _ = reopened;
        var edited = Assert.Single(Assert.Single(await reopened.Repository.Read(r => r.Select<Designation>())).Attributes!.EditedLines!);
        Assert.Equal((new PageLine(7, 3), "Question 3 about the lease?"), (edited.PageLine, edited.Text));
    }
}
