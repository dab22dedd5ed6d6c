/*
 * Holds the progress state of one operation: title, message, percent complete, collected
 * exceptions and results, plus a cancellation token. A status built with a source stores nothing
 * of its own for these values. It reads and writes them through that source, so nested operations
 * report into a single shared state. Its token merges an optional private cancellation source, the
 * source's token and any extra tokens. Listeners learn of changes through the Progress event and
 * property-change notifications. None gives a shared status that ignores all writes.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using OblaRo.Collections;
using OblaRo.Extensions;

namespace OblaRo.Threading
{
  public class ExecutionStatus : ObservableBase, IExecutionStatus
  {
    /// <summary>
    /// Every setter is a no-op, and Progress discards its handlers. Exceptions and Results build a
    /// new empty list on each read, so items added to them are lost. AreExceptionsHandled is the
    /// only value it keeps.
    /// </summary>
    private class EmptyExecutionStatus : ObservableBase, IExecutionStatus
    {
      public event EventHandler Progress
      {
        add { }
        remove { }
      }

      public string Title
      {
        get { return string.Empty; }
        set { }
      }

      public string Message
      {
        get { return string.Empty; }
        set { }
      }

      public float PercentComplete
      {
        get { return 0f; }
        set { }
      }

      public bool HasErrors => false;
      public bool HasProgress => false;
      public bool HasResults => false;
      public IIndexedList<Exception> Exceptions => new IndexedList<Exception>();
      public IIndexedList<WorkResult> Results => new IndexedList<WorkResult>();
      public Exception Exception => null;
      public WorkResult Result => null;
      public CancellationToken CancellationToken => CancellationToken.None;
      public ExecutionHint ExecutionHint => ExecutionHint.None;
      public bool AreExceptionsHandled { get; set; }
    }

    public event EventHandler Progress;

    public static IExecutionStatus None { get; } = new EmptyExecutionStatus();

    public ExecutionStatus( params CancellationToken[] linkedTokens )
      : this( source: null, enableCancellationSupport: false, ExecutionHint.None, linkedTokens )
    { }

    public ExecutionStatus( ExecutionHint hint, params CancellationToken[] linkedTokens )
      : this( source: null, enableCancellationSupport: false, hint, linkedTokens )
    { }

    public ExecutionStatus( bool enableCancellationSupport, ExecutionHint hint, params CancellationToken[] linkedTokens )
      : this( source: null, enableCancellationSupport, hint, linkedTokens )
    { }

    public ExecutionStatus( IExecutionStatus source, ExecutionHint hint, params CancellationToken[] additionalLinkedTokens )
      : this( source, enableCancellationSupport: false, hint, additionalLinkedTokens )
    { }

    public ExecutionStatus( IExecutionStatus source, params CancellationToken[] additionalLinkedTokens )
      : this( source, enableCancellationSupport: false, ExecutionHint.None, additionalLinkedTokens )
    { }

    /// <summary>
    /// Tokens are gathered with this status's own token first, then the source's, then the extra
    /// ones. Zero tokens gives CancellationToken.None, and a single token is used as is. Two or
    /// more are merged in a linked source. For example, enabling cancellation with no source and no
    /// extras leaves just the private token.
    /// </summary>
    public ExecutionStatus( IExecutionStatus source, bool enableCancellationSupport, ExecutionHint hint, params CancellationToken[] additionalLinkedTokens )
    {
      var linkedTokens = additionalLinkedTokens.ToList();
      if( source != null )
      {
        linkedTokens.Insert( 0, source.CancellationToken );
      }

      if( enableCancellationSupport )
      {
        _cts = new CancellationTokenSource();
        linkedTokens.Insert( 0, _cts.Token );
      }

      if( linkedTokens.Count == 0 )
      {
        CancellationToken = CancellationToken.None;
      }
      else if( linkedTokens.Count == 1 )
      {
        CancellationToken = linkedTokens[0];
      }
      else
      {
        CancellationToken = CancellationTokenSource.CreateLinkedTokenSource( linkedTokens.ToArray() ).Token;
      }

      _message = string.Empty;
      _title = string.Empty;

      ExecutionHint = hint;
      Source = source;
      _errors = new Lazy<IndexedList<Exception>>( () => new IndexedList<Exception>() );
      _resultInfo = new Lazy<IndexedList<WorkResult>>( () => new IndexedList<WorkResult>() );
    }

    /// <summary>
    /// Only a status built with enableCancellationSupport owns a cancellation source. Cancelling it
    /// cancels this status's token and anything linked from it, but leaves the source status's
    /// token untouched.
    /// </summary>
    public virtual void Cancel()
    {
      if( _cts == null )
      {
        throw new InvalidOperationException( "Execution cannot be cancelled in this way." );
      }

      _cts.Cancel();
    }

    protected void OnProgress()
    {
      Progress?.Invoke( this, EventArgs.Empty );
    }

    public IExecutionStatus Source { get; }

    public bool CanCancel => _cts != null;

    /// <summary>
    /// When a source exists, the value passes straight to it and this object raises nothing itself.
    /// Otherwise Progress fires only when SetProperty reports a change.
    /// </summary>
    public string Title
    {
      get => Source?.Title ?? _title;
      set
      {
        if( Source != null )
        {
          Source.Title = value;
        }
        else if( this.SetProperty( ref _title, value ) )
        {
          OnProgress();
        }
      }
    }

    public string Message
    {
      get => Source?.Message ?? _message;
      set
      {
        if( Source != null )
        {
          Source.Message = value;
        }
        else if( this.SetProperty( ref _message, value ) )
        {
          OnProgress();
        }
      }
    }

    /// <summary>
    /// Values are run through Constrain(0, 1) both on write and on read, and when a source exists
    /// they are stored there instead.
    /// </summary>
    public float PercentComplete
    {
      get => ( Source?.PercentComplete ?? _percentComplete ).Constrain( 0, 1 );
      set
      {
        value = value.Constrain( 0, 1 );

        if( Source != null )
        {
          Source.PercentComplete = value;
        }
        else
        {
          if( _percentComplete == value ) { return; }
          _percentComplete = value;

          // Small steps are stored but not announced. With the last notified value at 0.30,
          // setting 0.303 (difference 0.003 < 0.005) stays silent, while 0.306 notifies. Exactly 0
          // and 1 always notify once they change the stored value.
          if( value != 1 && value != 0 && Math.Abs( value - _lastPercentCompleteNotify ) < PercentCompleteChangeNotifyThreshold )
          {
            return;
          }

          _lastPercentCompleteNotify = value;

          OnProgress();
          OnPropertyChanged( nameof( HasProgress ) );
          OnPropertyChanged( nameof( PercentComplete ) );
        }
      }
    }

    public bool IsCancellationRequested => CancellationToken.IsCancellationRequested;

    public bool HasProgress => PercentComplete > 0.001f;

    public bool HasErrors => ( Source?.HasErrors ) ?? ( Exceptions.Count > 0 );

    public bool HasResults => ( Source?.HasResults ) ?? ( Results.Count > 0 );

    public IIndexedList<Exception> Exceptions => ( Source?.Exceptions ) ?? _errors.Value;

    public IIndexedList<WorkResult> Results => ( Source?.Results ) ?? _resultInfo.Value;

    /// <summary>
    /// Returns null without creating the list while nothing has touched Exceptions. Reading
    /// Exceptions or HasErrors creates it, after which the list is turned into one exception.
    /// </summary>
    public Exception Exception
    {
      get
      {
        var exception = Source?.Exception;
        if( exception == null )
        {
          if( !_errors.IsValueCreated ) { return null; }
          exception = Exceptions.ReadOnly.ToException();
        }

        return exception;
      }
    }

    public bool AreExceptionsHandled { get; set; }

    /// <summary>
    /// Like Exception, it skips creating the results list and returns the first stored result, or
    /// null when there is none.
    /// </summary>
    public WorkResult Result
    {
      get
      {
        var result = Source?.Result;
        if( result == null )
        {
          if( !_resultInfo.IsValueCreated ) { return null; }
          result = Results.FirstOrDefault();
        }

        return result;
      }
    }

    public CancellationToken CancellationToken { get; }

    public ExecutionHint ExecutionHint { get; }    

    private const float PercentCompleteChangeNotifyThreshold = 0.005f;

    private readonly CancellationTokenSource _cts;
    private readonly Lazy<IndexedList<Exception>> _errors;
    private readonly Lazy<IndexedList<WorkResult>> _resultInfo;

    private float _percentComplete;
    private float _lastPercentCompleteNotify;
    private string _message;
    private string _title;
  }
}
