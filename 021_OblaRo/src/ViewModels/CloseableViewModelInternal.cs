/*
 * Runs a guarded close sequence for a view model that can be closed. It waits until the view has
 * appeared, asks CanClose, runs OnClosing, then asks the navigation service to close. The
 * IsClosing and IsCloseRequested flags track progress and are reset whenever the attempt ends
 * without closing, or when the view appears or closes. It also subscribes to case open and close
 * messages and routes them to overridable hooks.
 */
using OblaRo.Logging;
using OblaRo.Messaging;
using OblaRo.Threading;

namespace OblaRo.ViewModels;

public abstract class CloseableViewModelInternal : ViewModelBase, ICloseableViewModel
{
  protected CloseableViewModelInternal(IViewModelContext viewModelContext) : base(viewModelContext)
  {
    ViewModelContext.AppMessenger.Register<CaseCloseRequestedMessage>(this, HandleCaseCloseRequested);
    ViewModelContext.AppMessenger.Register<CaseCloseCancelledMessage>(this, HandleCaseCloseCancelled);
    ViewModelContext.AppMessenger.Register<CaseClosedMessage>(this, HandleCaseClosed);
    ViewModelContext.AppMessenger.Register<CaseOpenedMessage>(this, HandleCaseOpened);
    // Completed in OnViewAppeared and replaced in OnViewClosed, so each attached lifetime of the
    // view has its own appearance signal.
    AppearedCompletionSource = new TaskCompletionSource<bool>();
  }

  public void ViewClosed()
  {
    // The flags are cleared only after both hooks run, so the hooks still observe the closing
    // state.
    OnViewClosing();
    OnViewClosed();
    IsCloseRequested = false;
    IsClosing        = false;
  }

  public virtual Task<bool> TryClose()
  {
    return TryCloseInternal();
  }

  protected async Task<bool> TryCloseInternal(object parameter = null)
  {
    var isClosing = false;

    try
    {
      IsCloseRequested = true;
      // A repeated call during an active close reports success at once instead of running the
      // sequence a second time.
      if (IsClosing)
      {
        return true;
      }

      if (!HasShownSinceAttached)
      {
        // A close requested before the view has appeared waits here until OnViewAppeared completes
        // the source.
        await AppearedCompletionSource.Task;
      }

      if (!await CanClose(parameter))
      {
        // A veto clears the request so IsViewReady and callers see the view as open again.
        IsCloseRequested = false;
        return false;
      }

      IsClosing = true;

      await OnClosing(parameter);
      isClosing = await RequestClose(parameter);

      if (!isClosing)
      {
        IsClosing        = false;
        IsCloseRequested = false;
      }
    }
    catch (OperationCanceledException)
    {
      IsClosing        = false;
      IsCloseRequested = false;
    }
    catch (Exception ex)
    {
      // Exceptions are logged, not rethrown. The view stays open and a later attempt starts fresh.
      Log.Handle(ex, suppressDialog: false);
      IsClosing        = false;
      IsCloseRequested = false;
    }

    return isClosing;
  }

  protected virtual Task<bool> RequestClose(object parameter)
  {
    return NavigationService.Close(this);
  }

  protected virtual Task<bool> CanClose(object parameter)
  {
    return Task.FromResult(true);
  }

  protected virtual Task OnClosing(object parameter)
  {
    return Task.CompletedTask;
  }

  protected override void OnViewAppearing()
  {
    IsCloseRequested = false;
    IsClosing        = false;
    base.OnViewAppearing();
  }

  protected override void OnViewAppeared()
  {
    base.OnViewAppeared();
    // TrySetResult tolerates repeated appearances while the same source is still in use.
    AppearedCompletionSource.TrySetResult(true);
  }

  protected virtual void OnViewClosing() { }

  protected virtual void OnViewClosed()
  {
    // Cancels a close waiter that is still pending, so anything awaiting it doesn't hang after the
    // view is gone.
    if (CloseCompletionSource is { Task.IsCompleted: false, Task.IsFaulted: false })
    {
      CloseCompletionSource?.TrySetCanceled();
    }

    // A fresh source makes a TryClose after reattachment wait for the next appearance rather than
    // reusing the completed one.
    AppearedCompletionSource = new TaskCompletionSource<bool>();
  }

  private Task HandleCaseCloseRequested(object sender, CaseCloseRequestedMessage message, CancellationToken token)
  {
    return OnCaseCloseRequested(message);
  }

  private Task HandleCaseCloseCancelled(object sender, CaseCloseCancelledMessage message, CancellationToken token)
  {
    return OnCaseCloseCancelled(message);
  }

  private Task HandleCaseClosed(object sender, CaseClosedMessage message, CancellationToken token)
  {
    return OnCaseClosed(message);
  }

  private Task HandleCaseOpened(object sender, CaseOpenedMessage message, CancellationToken token)
  {
    return OnCaseOpened(message);
  }

  protected virtual Task OnCaseCloseRequested(CaseCloseRequestedMessage msg)
  {
    return Task.CompletedTask;
  }

  protected virtual Task OnCaseCloseCancelled(CaseCloseCancelledMessage msg)
  {
    return Task.CompletedTask;
  }

  protected virtual Task OnCaseClosed(CaseClosedMessage msg)
  {
    return Task.CompletedTask;
  }

  protected virtual Task OnCaseOpened(CaseOpenedMessage msg)
  {
    return Task.CompletedTask;
  }

  private TaskCompletionSource<bool> AppearedCompletionSource { get; set; }

  public bool IsClosing { get; private set; }

  public bool IsCloseRequested { get; private set; }

  /// <summary>
  /// Reports not ready as soon as a close is under way, even before the view is gone.
  /// </summary>
  public sealed override bool IsViewReady => base.IsViewReady && !IsClosing;

  public sealed override string DisplayName
  {
    get => base.DisplayName;
    set => base.DisplayName = value;
  }

  public TaskCompletionSource<object> CloseCompletionSource { get; set; }

  public Task AppearedTask => AppearedCompletionSource.Task;
}
