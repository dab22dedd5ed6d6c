/*
 * Maps a sub-range of an owning status's progress onto a local 0-to-1 scale, so a step can report
 * its own progress without knowing where it sits in the whole. Title, message, errors, results,
 * cancellation and the Progress event all pass through to the owner. AreExceptionsHandled is the
 * only value kept locally.
 */
using System;
using System.Threading;
using OblaRo.Collections;

namespace OblaRo.Threading
{
  public class ExecutionStatusProgressScope : ObservableBase, IExecutionStatus
  {
    /// <summary>
    /// Handlers are attached to the owner, so they see the owner as the event sender.
    /// </summary>
    public event EventHandler Progress
    {
      add { Owner.Progress += value; }
      remove { Owner.Progress -= value; }
    }

    public ExecutionStatusProgressScope( IExecutionStatus owner, Range range )
    {
      Range = range;
      Owner = owner;
    }

    /// <summary>
    /// With Range Begin 0.5 and Length 0.25, a scoped value of 0.4 becomes 0.5 + 0.1 = 0.6 overall.
    /// Reading 0.6 back gives (0.6 - 0.5) / 0.25 = 0.4. The getter does not clamp, so an owner
    /// below Begin reads as negative. A zero Length divides by zero.
    /// </summary>
    private float GetTotalProgress( float scopedProgress ) => ( scopedProgress * Range.Length ) + Range.Begin;

    private float GetScopedProgress( float totalProgress ) => ( totalProgress - Range.Begin ) / Range.Length;

    public IExecutionStatus Owner { get; }

    public Range Range { get; }

    public string Title
    {
      get => Owner.Title;
      set
      {
        // Whether the value changes is judged before the write, and PropertyChanged is raised on
        // this scope only in that case.
        var isChanging = PropertyHelper.IsChanging( Owner.Title, value );
        Owner.Title = value;
        if( isChanging ) { OnPropertyChanged( nameof( Title ) ); }
      }
    }

    public string Message
    {
      get => Owner.Message;
      set
      {
        var isChanging = PropertyHelper.IsChanging( Owner.Message, value );
        Owner.Message = value;
        if( isChanging ) { OnPropertyChanged( nameof( Message ) ); }
      }
    }

    public float PercentComplete
    {
      get => GetScopedProgress( Owner.PercentComplete );
      set
      {
        var newValue = GetTotalProgress( value );
        var isChanging = PropertyHelper.IsChanging( Owner.PercentComplete, newValue );
        Owner.PercentComplete = newValue;
        if( isChanging ) { OnPropertyChanged( nameof( PercentComplete ) ); }
      }
    }

    public bool HasProgress => Owner.HasProgress;

    public bool HasErrors => Owner.HasErrors;

    public bool HasResults => Owner.HasResults;

    public IIndexedList<WorkResult> Results => Owner.Results;

    public IIndexedList<Exception> Exceptions => Owner.Exceptions;

    public Exception Exception => Owner.Exception;

    public bool AreExceptionsHandled { get; set; }

    public WorkResult Result => Owner.Result;

    public CancellationToken CancellationToken => Owner.CancellationToken;

    public ExecutionHint ExecutionHint => Owner.ExecutionHint;
  }
}
