/*
 * Names two positions, First or Last, and defines no other values.
 */
using OblaRo.Models;

namespace OblaRo;

public enum OptionPosition
{
   /// <summary>
   /// Has value zero, so a default OptionPosition is First.
   /// </summary>
   First,
   Last
}
