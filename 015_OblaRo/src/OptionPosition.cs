using OblaRo.Models;
using OblaRo.Preferences;

using static OblaRo.Models.ConvertibleItem;

namespace OblaRo;

/// <summary>
/// End of a sequence at which an option is placed.
/// </summary>
public enum OptionPosition
{
   First,
   Last
}
