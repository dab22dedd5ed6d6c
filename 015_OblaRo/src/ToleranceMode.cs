namespace OblaRo;

/// <summary>
/// Tolerance test mode.
/// </summary>
public enum ToleranceMode
{
   /// <summary>
   /// In same absolute value as the subject point.
   /// </summary>
   Offset,

   /// <summary>
   /// In same percentage difference as the subject point.
   /// </summary>
   PercentDifference,
}
