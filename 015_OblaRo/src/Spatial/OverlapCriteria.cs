using System.Diagnostics.Contracts;

namespace OblaRo.Spatial;

/// <summary>
/// What area to include for hit testing.
/// </summary>
public enum OverlapCriteria
{
   /// <summary>
   /// No criteria.
   /// </summary>
   None,

   /// <summary>
   /// Only results that fall entirely within the area.
   /// </summary>
   CompletelyInside,

   /// <summary>
   /// Results whose bounds touch or intersect the area.
   /// </summary>
   TouchingBounds,

   /// <summary>
   /// An "any" hit results in all objects that aren't completely outside selected.
   /// </summary>
   Any = CompletelyInside | TouchingBounds
}
