/*
 * Turns the state of one queued work item into bindable flags and texts for a notification entry.
 * When a work item is assigned, the view model subscribes weakly to its Progress event. On each
 * progress event, OnWorkProgress recomputes every derived property from the work and the previous
 * flags. When the work stops and was cancelled or produced no results, the entry dismisses itself
 * through the shared work list. The user-facing actions are Cancel, Dismiss, MarkAsRead and
 * OpenOutputFolder, which act on the same Work and Queue.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using OblaRo.Collections;
using OblaRo.Commands;
using OblaRo.Devices;
using OblaRo.Extensions;
using OblaRo.Graphics;
using OblaRo.IO;
using OblaRo.Logging;
using OblaRo.Media;
using OblaRo.Threading;
using OblaRo.Data;
using OblaRo.Services;

namespace OblaRo.ViewModels;

[ServiceRegistration(CreationPolicy.PerDependency, typeof(INotificationViewModel))]
public class NotificationViewModel : ViewModelBase, INotificationViewModel
{
    /// <summary>
    /// Subscription to the current work's Progress event; it is replaced whenever a different
    /// non-null work is assigned.
    /// </summary>
    private IDisposable? _workProgressSubscription;

    public NotificationViewModel(IWorkList workList, IViewModelContext viewModelContext) : base(viewModelContext)
    {
        Queue = workList;
    }

    public IWorkList Queue { get; }
    bool _isRemoved;

    bool _isRead;
    IWork? _work;
    bool _isCancelling;
    bool _isCancelled;
    float _percentComplete;
    bool _hasProgress;
    string _title;
    string _message;
    bool _isRunning;
    bool _isFailed;
    bool _isCompleted;
    bool _hasOutputFolder;
    bool _isDismissing;
    string _messageOrTitle;

    /// <summary>
    /// Opens the output folder for this task.
    /// </summary>
    public void OpenOutputFolder()
    {
        // Takes the first path result that points to an existing folder; if there is no work or no
        // such result, nothing is opened.
        string? outputPath = Work?.Results.OfType<WorkPathResult>().Where(r => OblaRoContext.FileManager.IsFolder(r.Path)).FirstOrDefault()?.Path;

        if (outputPath != null)
        {
            // The open command runs asynchronously, and HandleFaulted deals with a failed task so
            // it is not left unobserved.
            Commands.OpenInFilesystem.Execute(outputPath).HandleFaulted();
        }
    }

    public void MarkAsRead()
    {
        IsRead = true;
    }

    public void Cancel()
    {
        // Set before asking the work to cancel, so the next progress update reports cancelling
        // even if the work's token is not yet flagged.
        IsCancelling = true;
        Work?.TryCancel();
    }

    public void Dismiss()
    {
        if (Work is { } work)
        {
            Queue.DismissInactiveWork(work);
        }

        // Set even without work, so the view can hide the entry either way.
        IsDismissing = true;
    }

    private void OnWorkProgress()
    {
        IWork? work = Work;
        bool isCancellationRequested = IsCancelling || (work?.CancellationToken.IsCancellationRequested ?? false);

        // IsRunning here still holds the value from the previous update, because it is refreshed
        // further down; the order of these assignments decides which flags see old or new state.
        IsCancelling = IsRunning && isCancellationRequested;
        IsCancelled = !IsRunning && isCancellationRequested;

        PercentComplete = work?.PercentComplete ?? 1.0f;
        HasProgress = work?.HasProgress ?? false;
        Title = work?.Title ?? string.Empty;
        Message = work?.Message ?? string.Empty;

        IsRunning = work?.IsRunning ?? false;
        // Failed, completed and cancelled exclude each other. A stopped, uncancelled work with
        // errors gives IsFailed true and IsCompleted false. With no work at all, IsCompleted is
        // true and PercentComplete is 1.
        IsFailed = !IsCancelled && !IsRunning && (work?.HasErrors ?? false);
        IsCompleted = !IsCancelled && !IsRunning && !IsFailed;
        HasOutputFolder = IsCompleted && work is { Results: var results } && results.Any(r => r.ResultType == WorkResultType.Path);
        MessageOrTitle = !String.IsNullOrWhiteSpace(Message) ? Message : Title;

        // Stopped work removes itself when it was cancelled or has no results, because there is
        // nothing left to show or open.
        if (!IsRunning && work is not null)
        {
            if (IsCancelled || work.Results.Count == 0)
            {
                Dismiss();
            }
        }
    }

    /// <summary>
    /// Adapts the event signature to OnWorkProgress.
    /// </summary>
    private void HandleWorkProgress(object sender, EventArgs e)
    {
        OnWorkProgress();
    }

    /// <summary>
    /// Computed, so the Work setter raises its change notification explicitly.
    /// </summary>
    public bool HasWork => Work != null;

    public string Title
    {
        get => _title;
        set => Notifier.SetProperty(ref _title, value);
    }

    public string Message
    {
        get => _message;
        set => Notifier.SetProperty(ref _message, value);
    }

    public string MessageOrTitle
    {
        get => _messageOrTitle;
        set => Notifier.SetProperty(ref _messageOrTitle, value);
    }

    public bool IsCancelling
    {
        get => _isCancelling;
        set => Notifier.SetProperty(ref _isCancelling, value);
    }

    public bool IsDismissing
    {
        get => _isDismissing;
        set => Notifier.SetProperty(ref _isDismissing, value);
    }

    public bool IsRemoved
    {
        get => _isRemoved;
        set => Notifier.SetProperty(ref _isRemoved, value);
    }

    public bool IsRead
    {
        get => _isRead;
        set => Notifier.SetProperty(ref _isRead, value);
    }

    public float PercentComplete
    {
        get => _percentComplete;
        set => Notifier.SetProperty(ref _percentComplete, value);
    }

    public bool IsCompleted
    {
        get => _isCompleted;
        set => Notifier.SetProperty(ref _isCompleted, value);
    }

    public bool IsCancelled
    {
        get => _isCancelled;
        set => Notifier.SetProperty(ref _isCancelled, value);
    }

    public bool IsFailed
    {
        get => _isFailed;
        set => Notifier.SetProperty(ref _isFailed, value);
    }

    public bool IsRunning
    {
        get => _isRunning;
        set => Notifier.SetProperty(ref _isRunning, value);
    }

    public bool HasProgress
    {
        get => _hasProgress;
        set => Notifier.SetProperty(ref _hasProgress, value);
    }

    /// <summary>
    /// Gets whether the notification has any outputs that can be viewed in the filesystem.
    /// </summary>
    public bool HasOutputFolder
    {
        get => _hasOutputFolder;
        set => Notifier.SetProperty(ref _hasOutputFolder, value);
    }

    public IWork? Work
    {
        get => _work;
        set
        {
            // Assigning the same work again does nothing, so no second subscription is made.
            if (!Notifier.SetProperty(ref _work, value))
                return;

            if (value != null)
            {
                _workProgressSubscription?.Dispose();
                _workProgressSubscription = value.WeakSubscribe(nameof(IExecutionStatus.Progress),
                                                                HandleWorkProgress);
            }

            // Runs one update at once so the flags match the new work without waiting for its
            // first progress event; the cancelling flag is cleared after that.
            OnWorkProgress();
            IsCancelling = false;

            OnPropertyChanged(nameof(HasWork));
            OnPropertyChanged(nameof(Work));
        }
    }
}
