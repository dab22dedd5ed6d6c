using System.Diagnostics.CodeAnalysis;
using System.Threading.Tasks;

using OblaRo.Collections.Specialized;
using static OblaRo.Logging.LogAspect;

namespace OblaRo.Threading;

/// <summary>
///   Represents the nature of results yielded by an action.
/// </summary>
[Flags]
public enum ExecutionHint
{
   /// <summary>
   /// Nothing in particular.
   /// </summary>
   None,

   /// <summary>
   /// Task will take a long time to execute.
   /// </summary>
   IsLongRunning = 1,

   /// <summary>
   /// Task yields results.
   /// </summary>
   HasResults = 2,
}
