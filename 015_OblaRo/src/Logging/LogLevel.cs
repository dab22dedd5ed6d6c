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
   /// Checks that only a developer needs, such as a failing guard in a query builder.
   /// </summary>
   Debug = 1,

   /// <summary>
   /// Diagnostic messages, the ones the log view lists beside warnings and errors.
   /// </summary>
   Diagnostic = 2,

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
