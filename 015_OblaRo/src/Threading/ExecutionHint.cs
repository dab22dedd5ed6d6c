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

   /// <summary>
   /// Task is watched by the user, e.g. a media load shown in the status bar.
   /// </summary>
   Monitored = 4,

   /// <summary>
   /// Task runs on the long-running dispatcher and may block its thread.
   /// </summary>
   Blockable = 8,

   /// <summary>
   /// Task is expected to finish quickly.
   /// </summary>
   Fast = 16,
}
