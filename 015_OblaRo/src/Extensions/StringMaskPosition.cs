namespace OblaRo.Extensions;

/// <summary>
/// A type used to select a position in a sequence.
/// </summary>
public enum StringMaskPosition
{
   /// <summary>
   /// The beginning of the object.
   /// </summary>
   Begin,

   /// <summary>
   /// The end of the object.
   /// </summary>
   End,

   /// <summary>
   /// The middle of the object.
   /// </summary>
   Middle,

   /// <summary>
   /// Everything the object.
   /// </summary>
   All
}
