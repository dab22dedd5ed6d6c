using System.Diagnostics.CodeAnalysis;
using System.IO.Compression;

using OblaRo.Extensions;

namespace OblaRo.Logging;

/// <summary>
/// Indicates the severity and whether a message should alert the user and
/// the ideal behavior for handling it.
/// </summary>
public enum LogLevel
{
   /// <summary>
   /// The message source didn't specify a level (or its level was somehow invalid).
   /// </summary>
   None = 0,

   /// <summary>
   /// Verbose developer diagnostics, rarely asserted in release behavior.
   /// </summary>
   Information = 3,

   /// <summary>
   /// Something unexpected happened.
   /// </summary>
   Warning = 4,

   /// <summary>
   /// Something failed but the system can still recover or fallback gracefully.
   /// </summary>
   Error = 5,


   /// <summary>
   /// Severe failure that may terminate workflow or require immediate user attention.
   /// </summary>
   Critical = 7,
}
