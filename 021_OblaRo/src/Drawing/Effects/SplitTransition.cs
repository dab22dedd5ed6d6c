/*
 * Timed transition adding nothing beyond the inherited Duration.
 */
namespace OblaRo.Drawing.Effects;

public class SplitTransition : TimedTransition<SplitTransition>
{
}
