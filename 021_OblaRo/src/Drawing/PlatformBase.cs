namespace OblaRo.Drawing;

/// <summary>
/// Base of the drawing objects a canvas draws: brushes, shapes, effects and drawings.
/// </summary>
/// <typeparam name="TSelf">The derived type.</typeparam>
public abstract class PlatformBase<TSelf> : PlatformObject<TSelf>, IPlatformBase<TSelf>
    where TSelf : PlatformBase<TSelf>
{
}
