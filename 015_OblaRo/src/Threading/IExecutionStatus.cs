using System.ComponentModel;

using OblaRo.Collections;

namespace OblaRo.Threading;

/// <summary>
/// Reports the progress, errors and results of an execution.
/// </summary>
public interface IExecutionStatus : INotifyPropertyChanged
{
   /// <summary>
   /// Occurs when progress is made.
   /// </summary>
   event EventHandler Progress;

   /// <summary>
   /// Title of the execution.
   /// </summary>
   string Title { get; set; }

   /// <summary>
   /// Current status message.
   /// </summary>
   string Message { get; set; }

   /// <summary>
   /// How much of the execution is complete.
   /// </summary>
   float PercentComplete { get; set; }

   /// <summary>
   /// Whether one or more exceptions occurred.
   /// </summary>
   bool HasErrors { get; }

   /// <summary>
   /// Whether progress is reported.
   /// </summary>
   bool HasProgress { get; }

   /// <summary>
   /// Whether there are one or more results.
   /// </summary>
   bool HasResults { get; }

   /// <summary>
   /// Whether the exceptions have been handled.
   /// </summary>
   bool AreExceptionsHandled { get; set; }

   /// <summary>
   /// Exceptions that occurred.
   /// </summary>
   IIndexedList<Exception> Exceptions { get; }

   /// <summary>
   /// The exception that occurred.
   /// </summary>
   Exception Exception { get; }

   /// <summary>
   /// Results of the execution.
   /// </summary>
   IIndexedList<WorkResult> Results { get; }

   /// <summary>
   /// The result of the execution.
   /// </summary>
   WorkResult Result { get; }

   /// <summary>
   /// Token used to cancel the execution.
   /// </summary>
   CancellationToken CancellationToken { get; }

   /// <summary>
   /// The nature of the execution.
   /// </summary>
   ExecutionHint ExecutionHint { get; }
}
