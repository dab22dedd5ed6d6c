/*
 * Checks ModelInfo's choice of default animation: the longest clip with a positive duration, the
 * lowest index winning a tie, or none at all.
 */
using OblaRo.Media;

namespace OblaRo.Tests.Media;

public class ModelInfoTests
{
    static ModelAnimationInfo Clip(int index, double seconds)
        => new(index, "clip" + index, TimeSpan.FromSeconds(seconds));

    [Fact]
    public void DefaultAnimationIsTheLongestEarliestClip()
    {
        var info = new ModelInfo([Clip(0, 2), Clip(1, 5), Clip(2, 5), Clip(3, 1)]);

        // Clips 1 and 2 both last 5 seconds, and the earlier one, index 1, wins.
        Assert.Equal(1, info.DefaultAnimation?.Index);
    }

    [Fact]
    public void DefaultAnimationSkipsClipsWithoutDuration()
    {
        // Zero and negative durations are skipped, which leaves no clip, the same as the empty
        // model.
        Assert.Null(new ModelInfo([Clip(0, 0), Clip(1, -1)]).DefaultAnimation);
        Assert.Null(ModelInfo.Empty.DefaultAnimation);
    }
}
