/*
 * Integration tests that run the core app with the ffmpeg integration against the system's
 * /usr/bin/ffmpeg and ffprobe. The constructor builds the container, links both programs into an
 * "ffmpeg" folder under a temporary install folder, and points the paths service there. It also
 * creates the log folder and has ffmpeg make a 2-second test video with sound. Each test drives
 * one service, such as the encoder, the export pipeline or the timeline renderer, then checks the
 * output with the same probe or with ffmpeg itself. Dispose shuts the app down before deleting the
 * folder it used.
 */
using System.Diagnostics;
using Autofac;
using OblaRo.Collections;
using OblaRo.Commands;
using OblaRo.Data;
using OblaRo.Drawing;
using OblaRo.Graphics;
using OblaRo.Graphics.Composition;
using OblaRo.Graphics.Media;
using OblaRo.Graphics.Rendering;
using OblaRo.IO;
using OblaRo.IO.Export;
using OblaRo.Media;
using OblaRo.Media.Timelines;
using OblaRo.Models;
using OblaRo.Presentation.Composition;
using OblaRo.Services;
using OblaRo.Settings;
using OblaRo.Spatial;
using OblaRo.Threading;
using OblaRo.Tests.Core;
using Color = OblaRo.Drawing.Color;

namespace OblaRo.Tests.Media;

/// <summary>
/// The ffmpeg integration (017) as the program composes it with the core: the system's ffmpeg and
/// ffprobe found under the install folder's "ffmpeg" folder, small media made by ffmpeg here.
/// </summary>
public sealed class FFmpegTests : IDisposable
{
    /// <summary>
    /// Each test gets its own instance, so every test has a fresh folder, app and video.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("oblaro-ffmpeg-").FullName;
    private readonly CoreApp _app;
    private readonly string _video;

    public FFmpegTests()
    {
        // The shell's part as the job tests give it, with the ffmpeg integration and the shell's media provider.
        _app = new CoreApp(builder =>
        {
            builder.Register(new[] { typeof(FFprobe).Assembly }.AsReadOnlyArray());
            // One singleton provider answers all five provider interfaces.
            builder.RegisterType<ShellMediaProvider>().As<IMediaProvider>().As<IDrawingProvider>().As<IDocumentProvider>().As<IAudiovisualProvider>()
                .As<ITextMetricsProvider>().SingleInstance();
            // These interfaces have no implementation here; registering a throwing factory lets
            // dependents such as ShellMediaProvider's Func parameters resolve, while any actual
            // use fails with the interface's name.
            foreach (var absent in new[] { typeof(IImageablePdfPage), typeof(IImageablePdfDocument), typeof(IWordDocument), typeof(IBackgroundPresentationHost) })
                builder.Register<object>(_ => throw new NotSupportedException(absent.Name)).As(absent);
        });

        // The install folder's "ffmpeg" folder holds the system's programs.
        var install = Path.Combine(_folder, "install");
        Directory.CreateDirectory(Path.Combine(install, "ffmpeg"));
        // Symbolic links stand in for the programs under the names the integration looks for in
        // install\ffmpeg.
        foreach (var program in new[] { "ffmpeg", "ffprobe" })
            File.CreateSymbolicLink(Path.Combine(install, "ffmpeg", program), "/usr/bin/" + program);
        ((Paths)Get<IPaths>()).InstallFolder = install;
        Directory.CreateDirectory(Get<IPaths>().LogFolder);

        _video = Path.Combine(_folder, "witness.mp4");
        // A 2-second, 320 by 240, 25 fps test pattern with a 440 Hz tone, encoded as H.264 in
        // yuv420p plus AAC; -shortest ends the file with the shorter input.
        FFmpeg("-f lavfi -i testsrc=duration=2:size=320x240:rate=25 -f lavfi -i sine=frequency=440:duration=2 " +
               $"-c:v libx264 -pix_fmt yuv420p -c:a aac -shortest \"{_video}\"");
    }

    public void Dispose()
    {
        _app.Dispose();
        Directory.Delete(_folder, true);
    }

    private T Get<T>() where T : notnull => _app.Get<T>();

    private IAudiovisualInfo Probe(string path) => Get<IMediaContext>().AudiovisualProbe.GetMediaInfo(path);

    private static void FFmpeg(string arguments)
    {
        // -v error keeps stderr to errors only and -y overwrites existing outputs.
        using var ffmpeg = Process.Start(new ProcessStartInfo("/usr/bin/ffmpeg", "-v error -y " + arguments) { RedirectStandardError = true })!;
        // Stderr is read to the end before waiting, so a full pipe cannot stall the process; it
        // becomes the failure message on a non-zero exit.
        var errors = ffmpeg.StandardError.ReadToEnd();
        ffmpeg.WaitForExit();
        Assert.True(ffmpeg.ExitCode == 0, errors);
    }

    [Fact]
    public void AProbedFileGivesItsDurationAndStreams()
    {
        var info = Probe(_video);

        Assert.Equal(2, info.Duration.TotalSeconds, 0.1);
        Assert.Equal(new SizeI(320, 240), info.VideoStream!.Resolution);
        // The AAC track keeps the sine source's 44,100 Hz rate, since the generating command sets
        // no rate of its own.
        Assert.Equal(44_100, info.AudioStream!.SamplesPerSecond);
    }

    [Fact]
    public void MediaFoundationEncodesNoWindowsMediaVideo() =>
        Assert.False(FFmpegEncodeDevice.MediaFoundation.CanEncode(VideoCodec.Wmv2));

    [Fact]
    public async Task AudioExtractedForARangeLastsTheRangeWithoutVideo()
    {
        var output = Path.Combine(_folder, "sound.m4a");

        // The range 0.5 s to 1.5 s should give 1 second of audio; the default profile resamples it
        // to 48,000 Hz.
        await Get<IMediaContext>().MediaProvider.GetAudiovisualEncoder().EncodeAudio(_video,
            new TimeRange(TimeSpan.FromSeconds(0.5), TimeSpan.FromSeconds(1.5)), output, EncodingProfile.Default, ExecutionStatus.None);

        var info = Probe(output);
        Assert.Equal(1, info.Duration.TotalSeconds, 0.1);
        Assert.Null(info.VideoStream);
        Assert.Equal(48_000, info.AudioStream!.SamplesPerSecond);
    }

    [Fact]
    public async Task AWaveformImageIsDrawnAtTheAskedSize()
    {
        var output = Path.Combine(_folder, "wave.png");

        await Get<IFFmpegAudiovisualEncoder>().GenerateAudioWaveformImage(_video, null, Color.FromRgb(0, 0, 255),
            Color.FromRgb(255, 255, 255), new SizeI(400, 100), output, ExecutionStatus.None);

        // The PNG is probed as a one-frame video stream to read its pixel size.
        Assert.Equal(new SizeI(400, 100), Probe(output).VideoStream!.Resolution);
    }

    [Fact]
    public async Task ADesignationClipExportsToAPlayableVideoOfItsLength()
    {
        // The case open, where the composer looks for the designation's own treatment file.
        using var held = await _app.OpenNewCase("Smith v Jones");
        var data = Get<IDataContext>();
        // SegmentFile makes the deposition segment resolve to the test video, whatever folder a
        // case would use.
        var segment = new SegmentFile(data, _video) { Parent = new Deposition(data) { Name = "Witness" } };
        var designation = new Designation(data) { Parent = segment };
        designation.Limit = designation.CreateLimit();
        designation.Limit.SetBeginTime(TimeSpan.FromSeconds(0.4));
        // Limits 0.4 s to 1.6 s give the 1.2-second clip checked below.
        designation.Limit.SetEndTime(TimeSpan.FromSeconds(1.6));
        var output = Path.Combine(_folder, "designation.mp4");

        // The scene VideoExportClip composes for the designation, from the record set a case would read for it.
        var composer = Get<IPresentationComposer>();
        var playlist = new Playlist
        {
            Entries = [new PlaylistEntry
            {
                ComposeScene = (context, _) => Task.FromResult(new PlaylistScene
                {
                    Composition = composer.Compose([new MediaRecordSet(designation, designation, segment)], context),
                    Clock = new SceneClock.Media(new VideoExportClip(designation).Duration),
                }),
            }],
        };
        // Only the resolution is overridden, to match the 320 by 240 source.
        await Get<IVideoExportPipeline>().Export(playlist, EncodingProfile.Default with { Resolution = new SizeI(320, 240) }, output, ExecutionStatus.None);

        var info = Probe(output);
        Assert.Equal(1.2, info.Duration.TotalSeconds, 0.1);
        Assert.Equal(new SizeI(320, 240), info.VideoStream!.Resolution);
        Assert.NotNull(info.AudioStream);
        // Decoding the whole export to the null muxer passes only if ffmpeg reads every frame
        // without error.
        FFmpeg($"-i \"{output}\" -f null -");
    }

    [Fact]
    public async Task AnEntranceWipeFromAPictureOfAnotherAspectWipesDownOntoTheCanvas()
    {
        // A red picture wider than the canvas, so it is fitted with bands above and below.
        var picture = Path.Combine(_folder, "last.png");
        // A 320 by 200 picture fitted to a 320 by 240 canvas by width leaves (240 - 200) / 2 =
        // 20-pixel bands above and below.
        FFmpeg($"-f lavfi -i color=c=red:s=320x200 -frames:v 1 \"{picture}\"");
        var profile = EncodingProfile.Default with { Resolution = new SizeI(320, 240) };
        var timeline = new Timeline
        {
            Canvas = new RenderCanvas(profile.Resolution, profile.FrameRate),
            Duration = TimeSpan.FromSeconds(1),
            BackgroundRgb = 0x0000FF,
            EntranceWipe = new TimelineWipe(picture, WipeDirection.Down, TimeSpan.FromSeconds(0.8)),
        };
        var output = Path.Combine(_folder, "wipe.mp4");

        await Get<ITimelineRenderer>().Render(timeline, profile, output, ExecutionStatus.None);

        // Halfway through, the edge going down has uncovered the blue canvas above and left the
        // red picture below.
        var frame = Path.Combine(_folder, "half.rgb");
        // 0.4 s is half of the 0.8-second wipe; the frame is written as raw rgb24, three bytes a
        // pixel.
        FFmpeg($"-ss 0.4 -i \"{output}\" -frames:v 1 -f rawvideo -pix_fmt rgb24 \"{frame}\"");
        var pixels = File.ReadAllBytes(frame);
        // Row-major offset; for example, pixel (160, 40) starts at (40 × 320 + 160) × 3 = 38,880.
        byte[] Pixel(int x, int y) => pixels.AsSpan((y * 320 + x) * 3, 3).ToArray();
        // Loose ranges allow for compression; y 40 lies above the halfway edge at about y 120, and
        // y 200 lies below it, while both stay inside the picture's rows 20 to 220.
        Assert.True(Pixel(160, 40) is [< 60, < 60, > 190], "top " + string.Join(",", Pixel(160, 40)));
        Assert.True(Pixel(160, 200) is [> 190, < 60, < 60], "bottom " + string.Join(",", Pixel(160, 200)));
    }

    /// <summary>A deposition segment whose file is the one given, where a case would find it in its folders.</summary>
    private sealed class SegmentFile(IDataContext data, string path) : DepositionSegment(data)
    {
        public override string GetAbsoluteFilePath() => path;
    }

    /// <summary>The shell's media provider, as far as these jobs use it: the ffmpeg encoder; a console draws nothing on screen.</summary>
    internal sealed class ShellMediaProvider(Func<string, ITiffPage> tiffPage, Func<IPdfDocument, int, IEditablePdfPage> editablePdfPage,
        Func<IPdfDocument, int, IImageablePdfPage> imageablePdfPage, Func<string, IEditablePdfDocument> editablePdfDocument,
        Func<string, IImageablePdfDocument> imageablePdfDocument, Func<string, IWordDocument> wordDocument,
        Func<string, IAudiovisualFile> audiovisualFile, Func<string, IImageFile> imageFile, Func<IImageParameters, IImageMedia> image,
        Func<IAudiovisualParameters, IAudiovisualMedia> audiovisualMedia, Func<IAudiovisualSessionPlayer> player, Func<IFFmpegAudiovisualEncoder> encoder,
        IWorkList workList, Lazy<INavigationService> navigationService, Lazy<ICommandManager> commandManager, Lazy<IMediaContext> mediaContext,
        Lazy<IOblaRoContext> oblaRoContext)
        : MediaProvider(tiffPage, editablePdfPage, imageablePdfPage, editablePdfDocument, imageablePdfDocument, wordDocument, audiovisualFile,
            imageFile, image, audiovisualMedia, player, workList, navigationService, commandManager, mediaContext, oblaRoContext)
    {
        /// <summary>
        /// Media encoding goes to a new ffmpeg encoder from the factory on each call; playback,
        /// waveforms and text metrics throw, and platform drawing returns null.
        /// </summary>
        public override IAudiovisualEncoder GetAudiovisualEncoder() => encoder();
        public override IAudiovisualPlayer GetAudiovisualPlayer(IAudiovisualInfo info, IDispatcher dispatcher) => throw new NotSupportedException();
        public override IWaveformProvider GetWaveformProvider() => throw new NotSupportedException();
        public override TextMetrics GetTextMetrics(string text, ITextFormat format) => throw new NotSupportedException();
        public override object GetPlatformDrawing(CanvasDrawing drawing, ICanvasContext canvasContext) => null!;
    }
}
