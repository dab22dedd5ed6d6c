using OblaRo.Collections;
using OblaRo.Commands;
using OblaRo.Commands.Presentation;
using OblaRo.Data;
using OblaRo.Graphics;
using OblaRo.Models;
using OblaRo.Presentation;
using OblaRo.Transcripts;
using OblaRo.ViewModels.Presentation;

namespace OblaRo.Tests.Core;

/// <summary>
/// A presented designation's stored links, on the Windows program's composition path (see
/// <see cref="CompositionPlaybackJobsTests"/>): what the presentation display is given as the designation plays.
/// </summary>
[Collection(nameof(RecordLoading))]
public sealed class DesignationLinkJobsTests
{
    [Fact]
    public async Task APresentedDesignationShowsItsLinkedPageWithItsHideVideoAndTextFromTheLinksTimeUntilTheClearLink()
    {
        var players = new List<CompositionPlaybackJobsTests.Player>();
        // The designation 7:3-7:8, 6-18 s of the synced deposition.
        var (app, held, scene) = await CompositionPlaybackJobsTests.DesignationApp(players, 3, 8, 6.0);
        try
        {
            // Add Link at 7:5 to the contract's first page with Hide Video and Hide Text, and Clear Link at 7:7, as the
            // Add Link dialog saves them.
            var page = Assert.IsType<Page>(Assert.Single(await held.Repository.Read(r => r.FindByMediaId("Contract.1"))));
            var toolkit = app.Get<ITranscriptToolkit>();
            using (var repo = await held.Repository.OpenReadWrite())
            {
                var designation = Assert.Single(await repo.Select<Designation>());
                var lines = designation.GetDesignationLines();
                await toolkit.InsertLink(designation, lines.First(l => l.PageLine == new PageLine(7, 5)), page, false, true, true, false, null, repo);
                await toolkit.InsertClearLink(designation, lines.First(l => l.PageLine == new PageLine(7, 7)), null, repo);
                await repo.CommitChanges();
            }
            // A moment later, as a user would publish it, the list's own copy of the designation counts its links.
            await ViewActionJobsTests.Until(() => ((Designation)scene.Attachment!).ChildCount == 2);

            // The list published from the media tree plays on the presentation display; what it is given is read as the
            // designation's clock goes by, each frame at its own clocks.
            var publish = new CompositionPlaybackJobsTests.Publish(app.Get<ICommandContext>());
            Assert.True((await publish.Run(new PublishCommandParameter { Records = scene.Parent!.AsReadOnlyArrayOf<IRecord>() }, held)).IsCompleted);
            var seen = new List<(double At, bool Page, bool Video, bool Band)>();
            bool Sample(double until)
            {
                var state = app.Get<IPresentationContext>().PresentationHost.State;
                var shown = state.Frame.Root;
                if (state.Composition.MediaClockDriver is not { } driver || state.Frame.RenderInfo.Clocks?.Clocks.FirstOrDefault(c => c.Key == driver) is not { } clock
                    || shown.FindFirstVisual(v => v.Key.Head == SemanticKeys.Heads.DesignationVideo) is not { } video)
                    return false;
                seen.Add((clock.Position.TotalSeconds, shown.FindFirstVisual(v => v.Key == SemanticKeys.LinkedDocument(page.Barcode)) is { IsVisible: true },
                    video.IsVisible, shown.FindFirstVisual(v => v.Key.Head == SemanticKeys.Heads.TranscriptBand) is { IsVisible: true }));
                return clock.Position.TotalSeconds >= until;
            }
            await ViewActionJobsTests.Until(() => Sample(7));
            await ViewActionJobsTests.Until(() => Sample(11));
            await ViewActionJobsTests.Until(() => Sample(15));

            // Before 10 s the video and its text alone, from 10 s to 14 s the page instead, after the clear link at 14 s
            // the video and its text again; each seen.
            (bool, bool, bool) Expected(double at) => at is > 10 and < 14 ? (true, false, false) : (false, true, true);
            var clear = seen.Where(s => Math.Abs(s.At - 10) > 0.05 && Math.Abs(s.At - 14) > 0.05).ToList();
            Assert.All(clear, s => Assert.Equal(Expected(s.At), (s.Page, s.Video, s.Band)));
            Assert.Contains(clear, s => s.At < 10);
            Assert.Contains(clear, s => s.At is > 10 and < 14);
            Assert.Contains(clear, s => s.At > 14);
        }
        finally
        {
            await app.Get<IPresentationContext>().StopPresenting();
            held.Dispose();
            app.Dispose();
            Globals.Init(new AppJobsTests.ShellSku(), true);
        }
    }
}
