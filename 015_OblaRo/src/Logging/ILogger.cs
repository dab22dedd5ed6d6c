namespace OblaRo.Logging;

/// <summary>
/// Logger that records messages by level and aspect and keeps counts that tell the user about
/// warnings and errors.
/// </summary>
public interface ILogger
{
   //----------------------------------------------------------
   // Events
   //

   event EventHandler MessageCountChanged;

   //----------------------------------------------------------
   // Methods
   //

   void RollLogFiles();

   /// <summary>
   /// Drops the messages held so far; the counts and MessageCountChanged are tied to those
   /// messages, so observers should expect them to change.
   /// </summary>
   void Clear();

   /// <summary>
   ///   Whether an aspect and/or severity level are enabled.
   /// </summary>
   /// <param name="level">Minimum level.</param>
   /// <param name="feature">Message aspect.</param>
   /// <returns>True if the specified message is activated; otherwise false.</returns>
   bool IsEnabled (LogLevel? level, LogAspect? feature = default);

   /// <summary>
   /// Records a message; suppressDialog lets a caller log without showing the user a dialog for it.
   /// The result is a task, so the caller must await it before relying on updated counts.
   /// </summary>
   Task Message(LogMessage message, bool suppressDialog = false);

   /// <summary>
   /// Gets a list of all messages in this logger so far.
   /// </summary>
   /// <returns>Messages.</returns>
   IReadOnlyList<LogMessage> GetMessages();

   //----------------------------------------------------------
   // Properties
   //

   /// <summary>
   ///   Count of the messages logged so far.
   /// </summary>
   int MessageCount { get; }

   /// <summary>
   ///   Count of the warning messages logged so far.
   /// </summary>
   int WarningCount { get; }

   /// <summary>
   ///   Count of the error messages logged so far.
   /// </summary>
   int ErrorCount { get; }

   /// <summary>
   ///   Whether this log has one or more errors.
   /// </summary>
   bool HasErrors { get; }

   /// <summary>
   ///   Whether this log has one or more warnings.
   /// </summary>
   bool HasWarnings { get; }
}
