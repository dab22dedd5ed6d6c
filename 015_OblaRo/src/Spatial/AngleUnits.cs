/*
 * Names the two units an angle can be measured in.
 */
using System.Diagnostics.CodeAnalysis;
using System.Diagnostics.Contracts;

namespace OblaRo.Spatial;

public enum AngleUnits
{
   /// <summary>
   /// Has value zero, so a default AngleUnits is Degrees.
   /// </summary>
   Degrees,
   Radians
}
