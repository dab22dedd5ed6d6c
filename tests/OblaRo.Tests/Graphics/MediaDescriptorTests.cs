/*
 * Checks that a media descriptor survives a trip through a SemanticKey. A key built from "media",
 * an instance segment and the descriptor's string form parses back to an equal descriptor and the
 * same instance.
 */
using OblaRo.Graphics;
using OblaRo.Graphics.Media;

namespace OblaRo.Tests.Graphics;

public class MediaDescriptorTests
{
    /// <summary>
    /// The cases cover a path with backslashes and a pipe, page and rotation arguments, an empty
    /// clip range and properties set by initializer, and all of them must round-trip.
    /// </summary>
    public static TheoryData<MediaDescriptor> Descriptors => new()
    {
        new MediaDescriptor.Image("C:\\Cases\\exhibit|7.pdf", 3, 90f),
        new MediaDescriptor.Audiovisual("/media/interview.mp4", 270f),
        new MediaDescriptor.Clip("/media/interview.mp4", new TimeRange(TimeSpan.FromSeconds(1.5), TimeSpan.FromSeconds(9))) { Volume = 0.5f, PlaybackRate = 2f },
        new MediaDescriptor.Clip("/media/whole.mp4", TimeRange.Empty),
        new MediaDescriptor.Model("/models/engine.glb") { IsAnimated = true, AnimationIndex = 2, Begin = TimeSpan.FromSeconds(4) },
        new MediaDescriptor.PdfDocument("/docs/contract.pdf"),
    };

    [Theory]
    [MemberData(nameof(Descriptors))]
    public void AVisualKeyCarriesItsDescriptor(MediaDescriptor descriptor)
    {
        var key = SemanticKey.Create("media", SemanticKeyExtensions.FormatMediaInstanceSegment("2"), descriptor.ToString());

        Assert.True(key.TryGetMediaDescriptor(out var carried));
        Assert.Equal(descriptor, carried);
        Assert.Equal("2", key.GetMediaInstance());
    }

    [Fact]
    public void PlainKeysCarryNoDescriptor()
    {
        Assert.False(SemanticKey.Create("pane", "image").HasMediaDescriptor);
        // A key under another first segment carries no descriptor, even when its text is
        // pipe-separated.
        Assert.False(SemanticKey.Create("clock", "clip|x|y").HasMediaDescriptor);
    }
}
