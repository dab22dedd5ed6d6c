/*
 * Checks ExportStage.Fit, which places an area of a given aspect inside a frame. It keeps the full
 * frame when the aspect is empty or close to the frame's own. Otherwise it centers a smaller area
 * whose size and offsets are even pixel counts.
 */
using OblaRo.Media.Timelines;
using OblaRo.Spatial;

namespace OblaRo.Tests.Media;

public class ExportStageTests
{
    [Fact]
    public void FitNeedsNoInsetWithinTheAspectTolerance()
    {
        var frame = new SizeI(1920, 1080);

        // 1920 / 1080 is about 1.778, close enough to 1.77 that no inset is made.
        Assert.Equal(ExportStage.Full(frame), ExportStage.Fit(frame, new Aspect(1.77f)));
        Assert.Equal(ExportStage.Full(frame), ExportStage.Fit(frame, Aspect.Empty));
    }

    [Fact]
    public void FitPillarboxesAWiderHostOnEvenPixels()
    {
        // 1082 × 1.5 = 1623, made even as 1624; (2000 − 1624) / 2 = 188 on the left.
        var stage = ExportStage.Fit(new SizeI(2000, 1082), Aspect.Ratio3x2);

        Assert.True(stage.IsInset);
        Assert.Equal(new SizeI(1624, 1082), stage.Size);
        Assert.Equal((188, 0), (stage.X, stage.Y));
    }

    [Fact]
    public void FitLetterboxesATallerHostOnEvenPixels()
    {
        // 1440 × 9 / 16 = 810 rows; (1080 − 810) / 2 = 135, kept even as 134.
        var stage = ExportStage.Fit(new SizeI(1440, 1080), Aspect.Ratio16x9);

        Assert.Equal(new SizeI(1440, 810), stage.Size);
        Assert.Equal((0, 134), (stage.X, stage.Y));
    }
}
