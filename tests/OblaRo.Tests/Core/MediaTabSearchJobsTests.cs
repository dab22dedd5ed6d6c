using System.Reflection;
using Autofac;
using OblaRo.Data;
using OblaRo.IO;
using OblaRo.Logging;
using OblaRo.Models;
using OblaRo.Services;
using OblaRo.Settings;
using OblaRo.ViewModels;
using OblaRo.ViewModels.MediaTrees;

namespace OblaRo.Tests.Core;

/// <summary>
/// A media tab's search box, through the tab's view model as the media bar's box sets its text. With the media tree
/// jobs, run alone: the trees search on their own threads, and the search reports its faults to the program's one log.
/// </summary>
[Collection(nameof(MediaTreeMenuJobs))]
public sealed class MediaTabSearchJobsTests
{
    [Fact]
    public async Task APageAndAClipAreFoundByTheirNamesInTheirTabsAndANameMatchingNothingSaysSo()
    {
        var logPaths = (DiagnosticsDialogJobsTests.LogPaths)DispatchProxy.Create(typeof(IPaths), typeof(DiagnosticsDialogJobsTests.LogPaths));
        using var app = await RecordLoadingTests.MediaApp(b =>
        {
            b.Register<IFilesystemItem>((_, _) => throw new NotSupportedException());
            b.Register(c => new Logger((IPaths)logPaths, c.Resolve<Lazy<IAppSettings>>(), c.Resolve<Lazy<INavigationService>>())).As<ILogger>().SingleInstance();
        });
        logPaths.Folder = app.Folder;
        // The program's start hands its log, which shows the user each error it gets, to the one the search reports to.
        Log.Initialize(app.Get<ILogger>());
        try
        {
            using var held = await app.OpenNewCase("Smith v Jones");
            Assert.True((await RecordLoadingTests.AddMediaToNotebooks(app, held, RecordLoadingTests.MakeMedia(app))).IsCompleted);
            var video = (await held.Repository.Read(r => r.Select<Audiovisual>())).Single(v => v.Id == "Scene");
            var clip = held.Repository.CreateRecord<Clip>();
            clip.Name = "Opening statement";
            using (var repo = await held.Repository.OpenReadWrite())
            {
                await repo.InsertChild((await video.GetChildren(repo)).Single(), 0, clip);
                await repo.CommitChanges();
            }
            var documents = MediaTreeMenuJobsTests.Show<IDocumentsTabViewModel>(app);
            var audiovisuals = MediaTreeMenuJobsTests.Show<IAudiovisualsTabViewModel>(app);
            // Each tab lists its media, as the program loads a tab when it opens, before the user types.
            await documents.Reload(true);
            await audiovisuals.Reload(true);

            // The user types a name in the tab's search box; the tab lists what matches and says how many.
            foreach (var (tab, name, found, rows) in new (IMediaTabViewModel, string, string, string[])[]
            {
                (documents, "Contract.2", "1 match found in Documents", ["Contract.2"]),
                (audiovisuals, "Opening statement", "1 match found in Audiovisuals", ["Scene.1.1"]),
                (documents, "Lease", "No matches found in Documents", []),
            })
            {
                tab.SearchText = name;
                for (var i = 0; i < 200 && tab.SearchStatus != found; i++)
                    await Task.Delay(50);
                Assert.Equal(found, tab.SearchStatus);
                Assert.Equal(rows, tab.TreeItems.OfType<ITreeRecordViewModel>().Select(n => ((IMediaRecord)n.Item!).MediaId.ToString()));
            }
            // Earlier tests' objects still running in the process (a status bar's timer, a case's lock) report to the same log;
            // only the errors raised through the tabs' searches count.
            Assert.DoesNotContain(app.Get<ILogger>().GetMessages(), m => m.Level >= LogLevel.Error && m.Details?.Contains($"{nameof(TreeRecordRootSearchExtensions)}.Search(") == true);
        }
        finally
        {
            Log.Initialize(DispatchProxy.Create<ILogger, CoreApp.Quiet>());
        }
    }
}
