namespace OblaRo.Threading;

/// <summary>
/// The kind of a work result.
/// </summary>
public enum WorkResultType
{
   /// <summary>
   /// Nothing in particular.
   /// </summary>
   None,

   /// <summary>
   /// A path.
   /// </summary>
   Path,

   /// <summary>
   /// A status.
   /// </summary>
   Status
}
