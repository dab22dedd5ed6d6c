namespace OblaRo.Devices;

/// <summary>
/// A button on a mouse.
/// </summary>
public enum MouseButton
{
   /// <summary>
   /// No button.
   /// </summary>
   None,

   /// <summary>
   /// The left button.
   /// </summary>
   Left,

   /// <summary>
   /// The middle button.
   /// </summary>
   Middle,

   /// <summary>
   /// The right button.
   /// </summary>
   Right
}
