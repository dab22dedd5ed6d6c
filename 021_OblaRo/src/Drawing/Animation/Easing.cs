/*
 * Easing maps progress to output: None jumps to 1 only at 1, and Linear returns its input.
 */
namespace OblaRo.Drawing.Animation;

public static class Easing
{
    public static float None(float percent)
    {
        return percent < 1.0f ? 0 : 1;
    }

    public static float Linear(float percent)
    {
        return percent;
    }
}
