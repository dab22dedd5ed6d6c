/*
 * Delegate that maps a float progress value to its eased float value.
 */
namespace OblaRo.Drawing.Animation;

public delegate float EasingFunction(float percent);
