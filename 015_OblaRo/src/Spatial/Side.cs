namespace OblaRo.Spatial;

/// <summary>
/// A side of a rectangular region.
/// </summary>
public enum Side
{
   /// <summary>
   /// The top side.
   /// </summary>
   Top,

   /// <summary>
   /// The bottom side.
   /// </summary>
   Bottom,

   /// <summary>
   /// The left side.
   /// </summary>
   Left,

   /// <summary>
   /// The right side.
   /// </summary>
   Right
}
