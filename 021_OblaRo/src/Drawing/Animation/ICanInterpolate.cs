/*
 * Lets a value compute an intermediate value toward a final value from an eased percentage.
 */
namespace OblaRo.Drawing.Animation;

public interface ICanInterpolate<TValue>
{
    TValue Interpolate(
        float easedPercentage,
        TValue final);
}
