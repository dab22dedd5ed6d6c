using System.Reflection;
using Autofac;
using OblaRo.Collections;
using OblaRo.Commands;
using OblaRo.Data;
using OblaRo.IO;
using OblaRo.Models;
using OblaRo.Presentation;
using OblaRo.Services;
using OblaRo.Spatial;
using OblaRo.Transcripts;
using OblaRo.ViewModels;
using OblaRo.ViewModels.MediaRegistration;
using OblaRo.ViewModels.MediaTrees;
using OblaRo.ViewModels.Presentation;

namespace OblaRo.Tests.Core;

/// <summary>
/// Records below a parent that is itself a child (annotations, clips, links, designations) deleted through the Delete the
/// media tree's menu starts, the user answering its question Yes, and a document carrying an annotation replaced by Add Media.
/// </summary>
[Collection(nameof(MediaTreeMenuJobs))]
public sealed class DeleteChildRecordsJobsTests
{
    /// <summary>
    /// The case of <see cref="AnnotationSaveJobsTests.ViewerApp"/> with Delete behind its licence gate; the user answers Add Media
    /// and questions Yes, other dialogs as <see cref="CoreApp.Navigation"/> answers them.
    /// </summary>
    static async Task<(CoreApp App, ICaseContext Held)> App()
    {
        CoreApp? app = null;
        var navigation = (ViewActionJobsTests.UserNavigation)DispatchProxy.Create(typeof(INavigationService), typeof(ViewActionJobsTests.UserNavigation));
        navigation.Messages = () => app!.Get<Func<IMessageBoxViewModel>>()();
        navigation.Answer = dialog => dialog is IMessageBoxViewModel ? DialogResult.Yes
            : app?.Navigation.Answer?.Invoke(dialog) ?? (dialog is IMediaRegistrationViewModel ? DialogResult.Yes : null);
        (app, ICaseContext held) = await AnnotationSaveJobsTests.ViewerApp(shell =>
        {
            shell.RegisterInstance((INavigationService)navigation).ExternallyOwned();
            shell.Register<IFilesystemItem>((_, _) => throw new NotSupportedException());
            shell.RegisterType<MediaTreeMenuJobsTests.GatedDelete>().As<IDeleteRecordsCommand>().AsSelf().SingleInstance();
        });
        return (app, held);
    }

    /// <summary>The record, found under <paramref name="root"/> in tab <typeparamref name="T"/>, right-clicked and the menu's item <paramref name="header"/> chosen.</summary>
    static async Task Delete<T>(CoreApp app, ICaseContext held, string root, ICaseRecord record, string header = "Delete") where T : IMediaTreeViewModel
    {
        var tab = MediaTreeMenuJobsTests.Show<T>(app);
        // A load that read the case before the last change may have been cancelled: the tree is loaded again now and then,
        // the record's row opened and clicked until the tab holds it selected.
        for (var i = 0; i < 200 && !tab.SelectedItems.Any(s => s.IsEquivalent(record)); i++)
        {
            if (i % 20 == 0)
                await tab.Reload(true);
            if (tab.TreeItems.OfType<ITreeRecordViewModel>().FirstOrDefault(n => n.Item is IL1Media m && m.Id == root) is { } row)
            {
                await row.ExpandToRecord(record);
                tab.TreeItems.SetItemSelection(record.AsReadOnlyArrayOf());
            }
            await Task.Delay(50);
        }
        var menu = (MediaTreeContextualMenuViewModel)tab.ContextualMenuModel!;
        Assert.True(menu.PrepareForShow());
        var (command, parameter) = PresentationToolbarJobsTests.Bound(menu, "MediaTrees/MediaTreeContextualMenuView.xaml", "Header", header);
        Assert.IsType<MediaTreeMenuJobsTests.GatedDelete>(command);
        Assert.True(record.IsEquivalent(Assert.Single(((IDeleteRecordsCommandParameter)parameter!).Records!)));
        await Delete(app, held, (IDeleteRecordsCommandParameter)parameter);
    }

    /// <summary>The Delete command run on what the menu gives it.</summary>
    static async Task Delete(CoreApp app, ICaseContext held, IDeleteRecordsCommandParameter parameter)
    {
        var delete = app.Get<MediaTreeMenuJobsTests.GatedDelete>();
        delete.Asked = parameter;
        var result = await delete.Run(held);
        Assert.True(result.IsCompleted, result.HandledException?.ToString());
    }

    [Fact]
    public async Task ASavedAnnotationDeletedWithItsFileAndAClipAreGoneAndTheirPageAndVideoCountNoChild()
    {
        var (app, held) = await App();
        using var _ = app;
        var viewer = app.Get<IPresentationContext>().Viewer;
        await AnnotationSaveJobsTests.ShowAndDraw(app, Assert.Single(await held.Repository.Read(r => r.FindByMediaId("PX1.1"))), new Extent(10, 10, 100, 40));
        Assert.True((await new AnnotationSaveJobsTests.SaveAnnotations(app.Get<ICommandContext>()).Run(viewer, held)).IsCompleted);
        await AnnotationSaveJobsTests.ShowAndDraw(app, Assert.Single(await held.Repository.Read(r => r.FindByMediaId("Scene.1"))), null);
        (viewer.TuningModel.ClipStartTime, viewer.TuningModel.ClipStopTime) = (TimeSpan.Zero, TimeSpan.FromSeconds(1));
        Assert.True((await new AnnotationSaveJobsTests.SaveClip(app.Get<ICommandContext>()).Run(viewer, held)).IsCompleted);
        var annotation = Assert.Single(await held.Repository.Read(r => r.Select<Treatment>()));
        var file = Path.Combine(held.CasePaths.CaseFolder, "_treatments", "1", "1", annotation.Filename);
        Assert.True(File.Exists(file));

        await Delete<IDocumentsTabViewModel>(app, held, "PX1", annotation, "Delete with files");
        await Delete<IAudiovisualsTabViewModel>(app, held, "Scene", Assert.Single(await held.Repository.Read(r => r.Select<Clip>())));

        Assert.False(File.Exists(file));
        // After reopening: no annotation and no clip, and the page and the video segment count no child.
        Assert.Equal((0, 0, 0, 0), await MediaTreeDragDropJobsTests.Reopened(app, held, async c => (
            (await c.Repository.Read(r => r.Select<Treatment>())).Count, (await c.Repository.Read(r => r.Select<Clip>())).Count,
            Assert.Single(await c.Repository.Read(r => r.Select<Page>())).ChildCount, Assert.Single(await c.Repository.Read(r => r.Select<AudiovisualSegment>())).ChildCount)));
    }

    [Fact]
    public async Task TheDocumentADesignationLinksToIsDeletedWithItsPagesAndTheLinkAndThenTheDesignation()
    {
        var (app, held) = await App();
        using var _ = app;
        var (depo, lines) = await CaseJobsTests.ImportTranscript(app, held, synced: true);
        await CaseJobsTests.Designate(app, held, depo, lines, new PageLine(7, 3), new PageLine(7, 8));
        // A link at 7:6 to the image's page, as the Add Link dialog saves it.
        using (var repo = await held.Repository.OpenReadWrite())
        {
            var designation = Assert.Single(await repo.Select<Designation>());
            var page = Assert.Single(await repo.FindByMediaId("PX1.1"));
            await app.Get<ITranscriptToolkit>().InsertLink(designation, designation.GetDesignationLines().First(l => l.PageLine == new PageLine(7, 6)), page, false, false, false, false, null, repo);
            await repo.CommitChanges();
        }
        async Task<int[]> Left(ICaseContext c) => [(await c.Repository.Read(r => r.FindByMediaId("PX1"))).Count, (await c.Repository.Read(r => r.Select<Page>())).Count,
            (await c.Repository.Read(r => r.Select<Link>())).Count, (await c.Repository.Read(r => r.Select<Designation>())).Count];
        Assert.Equal(new[] { 1, 1, 1, 1 }, await Left(held));

        await Delete<IDocumentsTabViewModel>(app, held, "PX1", Assert.Single(await held.Repository.Read(r => r.FindByMediaId("PX1"))), "Delete with files");
        Assert.Equal(new[] { 0, 0, 0, 1 }, await Left(held));
        // The designation, as a row of the Designations tab's Designations filter gives it to the menu.
        await Delete(app, held, new DeleteRecordsCommandParameter { Records = (await held.Repository.Read(r => r.Select<Designation>())).ToReadOnly<IRecord>() });

        Assert.Equal(new[] { 0, 0, 0, 0 }, await MediaTreeDragDropJobsTests.Reopened(app, held, Left));
    }

    [Fact]
    public async Task AddMediaReplacingADocumentWhosePageCarriesASavedAnnotationPutsTheAnnotationOnTheNewPage()
    {
        var (app, held) = await App();
        using var _ = app;
        var old = Assert.Single(await held.Repository.Read(r => r.FindByMediaId("PX1.1")));
        await AnnotationSaveJobsTests.ShowAndDraw(app, old, new Extent(10, 10, 100, 40));
        Assert.True((await new AnnotationSaveJobsTests.SaveAnnotations(app.Get<ICommandContext>()).Run(app.Get<IPresentationContext>().Viewer, held)).IsCompleted);
        // The image added again, the ID conflict answered Replace, keeping its associated records.
        app.Navigation.Answer = dialog => dialog switch
        {
            IMediaRegistrationViewModel media => RecordEditJobsTests.Accept(media, () => { }),
            IdConflictDialogViewModel conflict => RecordEditJobsTests.Accept(conflict, () => conflict.HandleReplaceClick().Wait()),
            _ => null,
        };
        var add = new RecordLoadingTests.AddMedia(app.Get<Func<ICaseContext, IMediaRegistrationViewModel>>(), app.Get<Lazy<IDataContext>>(), app.Get<ICommandContext>());
        var result = await add.Run(new RegisterMediaParameter(new[] { Path.Combine(app.Folder, "media", "PX1.png") }.AsReadOnlyArray()), held);
        Assert.True(result.IsCompleted, result.HandledException?.ToString());
        // Replace then deletes the old document through the Delete command.
        Assert.True((await app.Get<MediaTreeMenuJobsTests.GatedDelete>().Run(held)).IsCompleted);

        var (page, annotation) = await MediaTreeDragDropJobsTests.Reopened(app, held, async c =>
            (Assert.Single(await c.Repository.Read(r => r.FindByMediaId("PX1.1"))), Assert.Single(await c.Repository.Read(r => r.Select<Treatment>()))));
        Assert.NotEqual(old.AutoId, page.AutoId);
        Assert.Equal(page.AutoId, annotation.L2Id);
    }
}
