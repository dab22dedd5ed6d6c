namespace OblaRo.Devices;

/// <summary>
/// The primary keyboard (by definition only one can exist).
/// </summary>
public interface IKeyboard
{
   /// <summary>
   /// Clears the keyboard focus.
   /// </summary>
   /// <remarks>
   /// Applications should clear the focus when losing the foreground.
   /// </remarks>
   void ClearFocus();
}
