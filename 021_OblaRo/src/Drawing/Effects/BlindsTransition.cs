namespace OblaRo.Drawing.Effects;

/// <summary>
///    Represents a roll transition effect between two images which has a
///    fade in with a simulated Venetian blinds effect.
/// </summary>
public class BlindsTransition : TimedTransition<BlindsTransition>
{
   /// <summary>
   ///   Initializes a <see cref="BlindsTransition"/> object.
   /// </summary>
   public BlindsTransition() { }
}
