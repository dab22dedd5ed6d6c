/*
 * Tracks whether a deposition segment's media file is ready, meaning it is in the media folder and
 * has a known duration. OnItemChanged derives the starting state from the segment. PrepareSegment
 * then runs the preparation at most once: it copies the file from CopyFromPath when it is not in
 * the folder, probes it for its duration and sets the segment's start and stop times to span it.
 * The outcome is exposed through PreparePromise, one task shared by every caller that completes,
 * faults or cancels once. Status holds the text shown while this runs.
 */
using System.Threading;
using System.Threading.Tasks;

using OblaRo.IO;
using OblaRo.Media;
using OblaRo.Models;
using OblaRo.Threading;
using OblaRo.Transcripts;

namespace OblaRo.ViewModels.Designations;

[ServiceRegistration(CreationPolicy.PerDependency, typeof(ITranscriptSegmentViewModel))]
public class TranscriptSegmentViewModel : ItemViewModel<DepositionSegment>, ITranscriptSegmentViewModel
{
    #region Private Data

    /// <summary>
    /// Backs PreparePromise; it is set only through TrySet calls, so the first outcome wins and
    /// later ones are ignored.
    /// </summary>
    private readonly TaskCompletionSource _prepareTcs;
    /// <summary>
    /// Non-null once preparation has started, so PrepareSegment never starts it twice, even after a
    /// failure.
    /// </summary>
    private Task? _prepareTask;
    private TranscriptSegmentSyncInfo _syncInfo;

    private PageLineRange _pageLineRange;
    private bool _isInMediaFolder;
    private bool _isDurationSet;
    private string? _copyFromPath;
    private float _prepareProgress;
    private string? _error;
    private string? _status;
    private bool _isMissing;

    #endregion

    #region Constructors

    public TranscriptSegmentViewModel(DepositionSegment segment, IMediaContext mediaContext, IViewModelContext viewModelContext)
        : base(viewModelContext)
    {
        _prepareTcs = new TaskCompletionSource();
        _syncInfo = new TranscriptSegmentSyncInfo(TimeRange.Empty);

        MediaContext = mediaContext;
        Item = segment;
    }

    #endregion

    #region Public Methods

    /// <summary>
    /// Completes at once when the file is already in place with a duration, and cancels when the
    /// token already is. Otherwise it starts the work under the lock so that concurrent callers
    /// share one run. Every path returns the same promise.
    /// </summary>
    public Task PrepareSegment(CancellationToken token = default)
    {
        if (IsInMediaFolder && IsDurationSet)
        {
            _prepareTcs.TrySetResult();
        }
        else if (token.IsCancellationRequested)
        {
            _prepareTcs.TrySetCanceled(token);
        }
        else
        {
            using (TimedLocker.Lock(SyncLock, false))
            {
                _prepareTask ??= PrepareSegmentInternal(token);
            }
        }

        return PreparePromise;
    }

    #endregion

    #region ItemViewModel Overrides

    /// <summary>
    /// A null item leaves the previous state untouched.
    /// </summary>
    protected override void OnItemChanged()
    {
        base.OnItemChanged();

        var item = Item;

        if (item == null)
            return;

        PageLineRange = item.Limit.PageLineRange;

        IsInMediaFolder = item.TryFindExistingMediaPath(out _);
        // Duration comes from Info, which only the preparation step fills in, so before that
        // IsDurationSet is false and Status reads Waiting.
        IsDurationSet = Duration > TimeSpan.Zero;

        Status = IsInMediaFolder && IsDurationSet ? item.Duration.ToString(@"hh\:mm\:ss") : "Waiting...";
        SyncInfo = new TranscriptSegmentSyncInfo(item.Limit.TimeRange);
    }

    #endregion

    #region Non-Public Methods

    /// <summary>
    /// Exceptions, including a missing file, are caught and put into Error, Status and the promise.
    /// If the token is cancelled before the work starts, Task.Run yields a cancelled task, which
    /// the continuation passes on to the promise.
    /// </summary>
    private Task PrepareSegmentInternal(CancellationToken token)
        => Task.Run(async () =>
        {
            var status = new ExecutionStatus(true, ExecutionHint.None, token);

            try
            {
                var mediaPath = CopyFromPath!;
                status.Progress += Status_Progress;

                // Copies only when the file is not yet in the media folder and the source path is
                // a file; the target starts from the segment's own path and goes through
                // GetFirstAvailableFilePath.
                if (!IsInMediaFolder && OblaRoContext.FileManager.IsFile(mediaPath))
                {
                    var destPath = Item!.GetAbsoluteFilePath();
                    destPath = OblaRoContext.FileManager.GetFirstAvailableFilePath(destPath);

                    Status = "Copying";
                    await OblaRoContext.FileManager.CopyFile(mediaPath, destPath, status.ToRange(0.90f));

                    mediaPath = destPath;
                    IsInMediaFolder = true;
                }

                if (!IsDurationSet)
                {
                    // The path is looked up again from the segment, replacing the copy
                    // destination. When none exists, the segment is flagged missing and its limit
                    // is reset before the throw reports the failure.
                    if (!Item!.TryFindExistingMediaPath(out mediaPath))
                    {
                        IsMissing = true;
                        Info = AudiovisualInfo.Unknown;
                        Item.Limit.StartTime = TimeSpan.Zero;
                        Item.Limit.StopTime = Duration;

                        throw new FileNotFoundException();
                    }

                    Info = MediaContext.AudiovisualProbe.GetMediaInfo(mediaPath);

                    // The segment's limit is set to span the whole probed file, from zero to its
                    // duration.
                    Item.Limit.StartTime = TimeSpan.Zero;
                    Item.Limit.StopTime = Duration;

                    // Shown as hours, minutes and seconds, for example 01:02:03.
                    Status = Duration.ToString(@"hh\:mm\:ss");
                    IsDurationSet = true;
                }


                _prepareTcs.TrySetResult();
            }
            catch (Exception e)
            {
                Error = e.Message;
                Status = Error;
                _prepareTcs.TrySetException(e);
            }
            finally
            {
                // Unsubscribing here runs on success and failure alike.
                status.Progress -= Status_Progress;
            }
        }, token).ContinueWith(t =>
        {
            // Other outcomes were already set inside the body; only a task cancelled before it
            // began is left.
            if (t.IsCanceled)
                _prepareTcs.TrySetCanceled(token);
        }, TaskScheduler.Default);

    /// <summary>
    /// PercentComplete is read as a fraction: 0.456 shows 'Copying (46%)'.
    /// </summary>
    private void Status_Progress(object? sender, EventArgs e)
    {
        if (sender is not ExecutionStatus status)
            return;

        PrepareProgress = status.PercentComplete;
        Status = $"Copying ({(status.PercentComplete * 100):N0}%)";
    }

    #endregion

    #region Protected Properties

    protected IMediaContext MediaContext { get; }

    #endregion

    #region Public Properties

    public Task PreparePromise => _prepareTcs.Task;
    public bool HasError => !string.IsNullOrEmpty(Error);

    public string? Status
    {
        get => _status;
        private set => Notifier.SetProperty(ref _status, value);
    }

    public string? Error
    {
        get => _error;
        private set
        {
            if (!Notifier.SetProperty(ref _error, value))
                return;

            OnPropertyChanged(nameof(HasError));
            OnPropertyChanged(nameof(Error));
        }
    }

    public bool IsInMediaFolder
    {
        get => _isInMediaFolder;
        private set => Notifier.SetProperty(ref _isInMediaFolder, value);
    }

    public bool IsDurationSet
    {
        get => _isDurationSet;
        private set => Notifier.SetProperty(ref _isDurationSet, value);
    }

    /// <summary>
    /// Needs both a set duration and the probe reporting that duration as valid.
    /// </summary>
    public bool IsDurationValid => IsDurationSet && Info?.IsDurationValid == true;

    public bool IsMissing
    {
        get => _isMissing;
        private set => Notifier.SetProperty(ref _isMissing, value);
    }

    public string? CopyFromPath
    {
        get => _copyFromPath;
        set => Notifier.SetProperty(ref _copyFromPath, value);
    }

    public float PrepareProgress
    {
        get => _prepareProgress;
        private set => Notifier.SetProperty(ref _prepareProgress, value);
    }

    public PageLineRange PageLineRange
    {
        get => _pageLineRange;
        set => Notifier.SetProperty(ref _pageLineRange, value);
    }

    public IAudiovisualInfo? Info { get; private set; }
    /// <summary>
    /// Zero until Info is set.
    /// </summary>
    public TimeSpan Duration => Info?.Duration ?? TimeSpan.Zero;
    public TranscriptSegmentSyncInfo SyncInfo
    {
        get => _syncInfo;
        set
        {
            if (!Notifier.SetProperty(ref _syncInfo, value))
                return;

            OnPropertyChanged(nameof(SyncInfo));
        }
    }

    #endregion
}

/// <summary>
/// Holds a segment's sync time range; OnItemChanged builds a new one from the segment limit each
/// time it runs.
/// </summary>
public class TranscriptSegmentSyncInfo
{
    public TranscriptSegmentSyncInfo(TimeRange syncTimeRange)
        => SyncTimeRange = syncTimeRange;

    public TimeRange SyncTimeRange { get; }
}
