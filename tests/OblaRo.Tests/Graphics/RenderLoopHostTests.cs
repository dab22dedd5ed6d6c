/*
 * Drives a render loop host through a recording renderer and a fixed-size target, checking that an
 * attach is drawn on the host's loop without chrome and that a detach clears it. It also checks
 * that a frame stats summary adds up the per-pass GC figures.
 */
using OblaRo.Graphics;
using OblaRo.Graphics.Composition;
using OblaRo.Graphics.Interaction;
using OblaRo.Graphics.Media;
using OblaRo.Graphics.Rendering;
using OblaRo.Media;
using OblaRo.Spatial;
using OblaRo.Threading;
using static OblaRo.Tests.Graphics.SceneFrames;

namespace OblaRo.Tests.Graphics;

public class RenderLoopHostTests
{
    /// <summary>
    /// Adds nothing to FrameContext and serves as the host's context type.
    /// </summary>
    sealed class Context(FrameRenderInfo info, IBindingContext bindings) : FrameContext(info, bindings);

    /// <summary>Keeps the keys of the visuals the last pass drew.</summary>
    sealed class Target : IRenderTarget<Context>
    {
        /// <summary>
        /// The render pass writes this array and the test's polling reads it, so it is volatile to
        /// keep each read current.
        /// </summary>
        public volatile string[] Drawn = [];

        public event EventHandler? ResolutionChanged;
        public SizeI Resolution => new(1920, 1080);
        public Context BeginFrame(FrameRenderInfo renderInfo, IBindingContext bindingContext) => new(renderInfo, bindingContext);
        public Task<Raster> EncodeAsImage(RasterEncoding encoding = RasterEncoding.Png, CancellationToken ct = default) =>
            throw new NotSupportedException();
        public void Dispose() => ResolutionChanged = null;
    }

    /// <summary>
    /// Each pass walks the tree with SceneFrames.Record and swaps in a new array instead of filling
    /// the old one, so a poll never sees a list that is half built.
    /// </summary>
    sealed class Recorder() : Renderer<Context>(SynchronousDispatcher.Default)
    {
        public override IRenderedFrame Render(IRenderFrame frame, IRenderTarget<Context> target, Context renderContext)
        {
            var drawn = new List<string>();
            Record(frame.Root, frame, renderContext, drawn);
            ((Target)target).Drawn = [.. drawn];
            return frame;
        }
    }

    sealed class Host(Target target, IBindingContext bindings)
        : RenderLoopHost<Context>(target, new Recorder(), new NonInteractiveController(), bindings);

    /// <summary>
    /// Polls up to 1000 times at 10 ms, about 10 s, and then asserts, so a condition that never
    /// holds fails the test.
    /// </summary>
    static async Task Until(Func<bool> condition)
    {
        for (var attempt = 0; attempt < 1000 && !condition(); attempt++)
            await Task.Delay(10);
        Assert.True(condition());
    }

    [Fact]
    public async Task APostedAttachIsDrawnOnTheHostsOwnLoopWithoutChromeWhenChromeIsHiddenAndADetachEmptiesIt()
    {
        var box = Node(new Layout.Anchored(new Extent(0, 0, 0.5f, 0.5f))) with { Key = SemanticKey.Create("box", "1") };
        var guide = Node(new Layout.Anchored(new Extent(0, 0, 1, 1))) with { Key = SemanticKey.Create("guide", "1"), IsChrome = true };
        var composition = new OblaRo.Graphics.Composition.Composition { Root = Root(box, guide) };
        var target = new Target();
        await using var bindings = new BindingContext(new SessionRegistry(null!));
        // ShowsChrome is set before Attach, so the very first pass already leaves out the chrome
        // guide.
        using var host = new Host(target, bindings) { ShowsChrome = false };

        host.Attach(composition);

        // The pass's stats are recorded after its frame is drawn.
        await Until(() => target.Drawn.Contains(box.Key.Value) && host.Stats.Count > 0);
        Assert.Same(composition, host.State.Composition);
        Assert.DoesNotContain(guide.Key.Value, target.Drawn);

        await host.DetachAsync();
        await Until(() => !target.Drawn.Contains(box.Key.Value));
        // After the detach, the host's state no longer holds the attached composition, and the box
        // has disappeared from the drawn keys.
        Assert.NotSame(composition, host.State.Composition);
        await host.StopRenderLoop();
    }

    [Fact]
    public void AWindowsGcCountsAndPauseAreTheSumsOfThoseEachPassRecorded()
    {
        // Each pass records the collections and the pause over that pass alone, as the loop takes them.
        FrameStats[] passes = [.. Enumerable.Range(0, 3).Select(i => new FrameStats
            { StartTimestamp = i, Outcome = PassOutcome.Rendered, Gc0 = 1, Gc2 = i == 1 ? 1 : 0, GcPauseTicks100ns = 10_000 })];
        // Each of the three passes records one Gc0 collection and a pause of 10,000 ticks of 100
        // ns, which is 1 ms. Only pass 1 records a Gc2, so the sums are 3, 1 and 3.0 ms.
        var summary = FrameStatsSummary.Compute(passes, passes.Length, TimeSpan.FromSeconds(10), new double[passes.Length]);
        Assert.Equal((3, 1, 3.0), (summary.Gc0, summary.Gc2, summary.GcPauseMs));
    }
}
