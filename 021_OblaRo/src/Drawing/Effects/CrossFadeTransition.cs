namespace OblaRo.Drawing.Effects;

/// <summary>
///    Represents a modal fade transition effect between two images.
/// </summary>
public class CrossFadeTransition : TimedTransition<CrossFadeTransition>
{
   /// <summary>
   ///   Initializes a <see cref="CrossFadeTransition"/> object.
   /// </summary>
   public CrossFadeTransition() { }
}
