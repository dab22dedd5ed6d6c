/*
 * Checks how SessionRegistry hands out leases on media sessions. Still images share one session
 * across owners and sizes where possible, timed media gets one session per owner, and a session
 * lives on while it is leased. FileImages decodes only paths that exist and counts its decodes, so
 * sharing shows up in the decode count and a missing file shows up as a faulted session. Each test
 * writes and deletes its own temp file.
 */
using OblaRo.Graphics;
using OblaRo.Graphics.Media;
using OblaRo.Media;
using OblaRo.Spatial;
using OblaRo.Threading;

namespace OblaRo.Tests.Graphics;

public class SessionLeaseTests
{
    /// <summary>Decodes "images" that exist as files; counts the decodes.</summary>
    sealed class FileImages : IImageRasterizer
    {
        /// <summary>
        /// Incremented with Interlocked because rasterizing may run off the test thread while the
        /// test reads the count.
        /// </summary>
        public int Decodes;

        public Raster Rasterize(string inputPath, SizeI? maxResolution = null)
        {
            Interlocked.Increment(ref Decodes);
            // The last test relies on this throw to get a session faulted on a missing file.
            if (!File.Exists(inputPath))
                throw new FileNotFoundException("No image.", inputPath);
            // Returns an empty PNG raster at the requested size, or at 1600 by 1200 when no size
            // is given.
            return new Raster { Stream = new MemoryStream(), Resolution = maxResolution ?? new SizeI(1600, 1200), Encoding = RasterEncoding.Png };
        }

        public Raster Rasterize(Stream input, SizeI? maxResolution = null) => throw new NotSupportedException();
        public bool CanHandle(string imagePath) => true;
        public bool CanHandle(Stream input) => true;
        public SizeI GetSize(string imagePath) => new(1600, 1200);
        public SizeI GetSize(Stream input) => new(1600, 1200);
    }

    sealed class Context(FileImages images) : IMediaSessionContext
    {
        public Raster CreateImage(Color color, SizeI size) => new() { Stream = new MemoryStream(), Resolution = size };
        /// <summary>
        /// Rounds a pixel size to one of two tiers by its height: up to 1080 gives 1080, anything
        /// taller gives 2160.
        /// </summary>
        public SizeI GetNearestMediaResolution(SizeI pixelSize) => new(pixelSize.Height <= 1080 ? 1080 : 2160);
        /// <summary>
        /// Only still images are decoded here; creating a player fails.
        /// </summary>
        public IAudiovisualSessionPlayer CreatePlayer() => throw new NotSupportedException("No players here.");
        public IExecutionStatus CreateLoadStatus(string title, string message, Task completion) => ExecutionStatus.None;
        public string PreparePath(string path) => path;
        public IImageRasterizer ImageRasterizer => images;
        public IPdfRasterizer PdfRasterizer => throw new NotSupportedException();
        public IModelLoader ModelLoader => throw new NotSupportedException();
        public IHeicRasterizer HeicRasterizer => throw new NotSupportedException();
        public ITiffRasterizer TiffRasterizer => throw new NotSupportedException();
    }

    readonly FileImages _images = new();
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own path and never sees
    /// another test's file.
    /// </summary>
    readonly string _file = System.IO.Path.Combine(System.IO.Path.GetTempPath(), $"oblaro-lease-{Guid.NewGuid():N}.png");

    SessionRegistry NewRegistry() => new(new Context(_images));

    /// <summary>
    /// Waits for the session to finish initializing and swallows any fault, so the test can then
    /// inspect the session's state.
    /// </summary>
    static async Task Settled(SessionLease lease)
    {
        try { await lease.Session.InitializeTask; } catch { }
    }

    [Fact]
    public async Task StillImagesShareOneRetainedSessionUntilEvicted()
    {
        File.WriteAllBytes(_file, [1]);
        await using var registry = NewRegistry();
        var image = new MediaDescriptor.Image(_file);

        var first = registry.AcquireLease(image);
        // A second owner with an instance name still gets the same session for a still image, and
        // only one decode runs.
        var second = registry.AcquireLease(image, null, new SessionOwner("other host"), "instance");
        await Settled(first);
        Assert.Same(first.Session, second.Session);
        Assert.Equal(SessionState.Ready, first.Session.State);
        Assert.Equal(1, _images.Decodes);

        // Held leases keep the session whatever eviction is asked for.
        Assert.Equal(0, await registry.Evict(_file));
        first.Dispose();
        second.Dispose();
        // Releasing the leases is not enough for EvictUnusedSessions. The ready still-image
        // session is kept until Evict names its path, which then disposes it.
        Assert.Equal(0, await registry.EvictUnusedSessions());
        Assert.Equal(1, await registry.Evict(_file));
        Assert.Equal(SessionState.Disposed, first.Session.State);

        // A lease after eviction builds a new session and decodes again, bringing the count to
        // two.
        using var again = registry.AcquireLease(image);
        await Settled(again);
        Assert.NotSame(first.Session, again.Session);
        Assert.Equal(2, _images.Decodes);
        File.Delete(_file);
    }

    [Fact]
    public async Task AReadyLargerSessionServesSmallerRequestsButNotLarger()
    {
        File.WriteAllBytes(_file, [1]);
        await using var registry = NewRegistry();
        var image = new MediaDescriptor.Image(_file);

        using var large = registry.AcquireLease(image, new SizeI(3840, 2160));
        await Settled(large);
        // A ready session at 3840 by 2160 serves a 1280 by 720 request.
        using var small = registry.AcquireLease(image, new SizeI(1280, 720));
        Assert.Same(large.Session, small.Session);

        await using var other = NewRegistry();
        using var onlySmall = other.AcquireLease(image, new SizeI(1280, 720));
        await Settled(onlySmall);
        // The reverse does not hold: a session made for 1280 by 720 cannot serve 3840 by 2160, so
        // a second session is created.
        using var larger = other.AcquireLease(image, new SizeI(3840, 2160));
        Assert.NotSame(onlySmall.Session, larger.Session);
        File.Delete(_file);
    }

    [Fact]
    public void TimedMediaIsNeverSharedAcrossOwners()
    {
        var registry = NewRegistry();
        var video = new MediaDescriptor.Audiovisual("/media/interview.mp4");

        // Acquiring timed media without an owner throws.
        Assert.Throws<InvalidOperationException>(() => registry.AcquireLease(video));
        using var a = registry.AcquireLease(video, null, new SessionOwner("host:1"), null);
        using var b = registry.AcquireLease(video, null, new SessionOwner("host:2"), null);
        using var a2 = registry.AcquireLease(video, null, new SessionOwner("host:1"), null);
        // Leases share a session only within one owner.
        Assert.NotSame(a.Session, b.Session);
        Assert.Same(a.Session, a2.Session);
    }

    [Fact]
    public async Task AMissingFileFaultIsRetiredOnceTheFileIsBack()
    {
        await using var registry = NewRegistry();
        var image = new MediaDescriptor.Image(_file);

        var missing = registry.AcquireLease(image);
        await Settled(missing);
        // The image file was never written, so initialization faults on the missing file. While
        // the file stays missing, RetireRecoveredFaults retires nothing.
        Assert.True(missing.Session.FaultedOnMissingFile);
        Assert.Equal(0, await registry.RetireRecoveredFaults());

        File.WriteAllBytes(_file, [1]);
        // Once the file exists, the faulted session is retired.
        Assert.Equal(1, await registry.RetireRecoveredFaults());
        // The retired session stays alive while leased, and a new lease gets a fresh one.
        Assert.NotEqual(SessionState.Disposed, missing.Session.State);
        using var recovered = registry.AcquireLease(image);
        await Settled(recovered);
        Assert.NotSame(missing.Session, recovered.Session);
        Assert.Equal(SessionState.Ready, recovered.Session.State);

        missing.Dispose();
        // Unlike the kept session in the first test, a retired session is disposed by unused
        // eviction once its last lease is released.
        await registry.EvictUnusedSessions();
        Assert.Equal(SessionState.Disposed, missing.Session.State);
        File.Delete(_file);
    }
}
