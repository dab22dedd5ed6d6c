/*
 * Loads and unloads a media source by reference count: the first reference added opens it, racing
 * the load against MediaContext.LoadTimeout, and the last reference removed closes it. Open skips
 * missing sources, runs the subclass's OpenInternal through a token from the context's load
 * operation and records load time, status and error. A timed-out or cancelled load is cancelled
 * and given a grace period to stop. When the caller itself was cancelled, that wait runs in the
 * background as _abandonedLoad, and the next first reference waits for it before loading again.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using OblaRo.Threading;
using OblaRo.Collections;
using OblaRo.Extensions;
using OblaRo.Logging;
namespace OblaRo.Media;
public abstract class MediaParameters:ConstructibleBase<MediaParameters>,IMediaParameters
{
    public MediaParameters(IMediaFile source,int desiredVerticalResolution=Constants.MediaMaxVerticalResolutionDefault)
    {
        Guard.IsBetween(1,int.MaxValue,desiredVerticalResolution);
        Guard.IsNotNull(source);
        Source=source;
        DesiredVerticalResolution=desiredVerticalResolution;
    }
    /// <summary>
    /// Source is get-only, so the destination keeps its own source and only the resolution is
    /// copied.
    /// </summary>
    public override void CopyTo(MediaParameters destination,bool deepCopy=false)
    {
        destination.DesiredVerticalResolution=DesiredVerticalResolution;
    }
    /// <summary>
    /// Source is not compared, so parameters for different files with the same resolution are
    /// equivalent.
    /// </summary>
    public override bool IsEquivalent(object other,Tolerance tolerance)
    {
        return other is MediaParameters that && that.DesiredVerticalResolution.IsEquivalent(DesiredVerticalResolution,tolerance);
    }
    public IMediaFile Source{get;}
    int _maxVerticalResolution=Constants.MediaMaxVerticalResolutionDefault;
    public int DesiredVerticalResolution
    {
        get=>_maxVerticalResolution;
        set
        {
            _maxVerticalResolution=value;
        }
    }
}
/// <summary>
/// TInfoImpl must be both a MediaInfo and the TInfo exposed by the interface, and needs a
/// parameterless constructor so InfoInternal can be created with new().
/// </summary>
public abstract class MediaBase<TMediaFile,TMediaParams,TInfo,TInfoImpl>:ReferenceCounterAsync,IMedia<TMediaParams,TInfo>
    where TMediaFile:class,IMediaFile
    where TMediaParams:IMediaParameters
    where TInfo:IMediaInfo
    where TInfoImpl:MediaInfo<TInfoImpl>,TInfo,new()
{
    protected MediaBase(TMediaParams parameters,IMediaContext mediaContext)
    {
        Guard.IsNotNull(parameters);
        Guard.IsNotNull(mediaContext);
        Parameters=parameters;
        InfoInternal=new();
        MediaContext=mediaContext;
    }
    public virtual bool Enhance(int desiredVerticalResolution,CancellationToken token=default)
    {
        return false;
    }
    protected async Task Open(IExecutionStatus status)
    {
        status.ThrowIfCancellationRequested();
        using var t=MediaContext.MediaLoadOp.CreateToken(false);
        // A missing source ends the open with status Missing and an error message, without calling
        // OpenInternal.
        if(IsMissing)
        {
            using(BeginNotifySuspensionScopeLocked(false))
            {
                Error="Media could not be found.";
                Status=MediaStatus.Missing;
            }
            return;
        }
        await t.Run(InnerShowAction);
        async Task InnerShowAction(IExecutionStatus s)
        {
            var loadStopwatch=System.Diagnostics.Stopwatch.StartNew();
            // Pairs the operation's status with the caller's token, so cancelling loadCts in
            // OnFirstReferenceAdded reaches OpenInternal.
            s=new ExecutionStatus(s,status.CancellationToken);
            try
            {
                await OpenInternal(s);
                // Load time is stored before the cancellation check, so a load cancelled just
                // after OpenInternal returns still records it.
                InfoInternal.LoadTime=loadStopwatch.Elapsed;
                // Work that completed after cancellation was requested is not marked Loaded; the
                // cancellation goes to the caller, which closes the media.
                s.ThrowIfCancellationRequested();
                using(BeginNotifySuspensionScopeLocked(false))
                {
                    Error=null;
                    Status=MediaStatus.Loaded;
                }
                await Notifier.RaiseEvent(Changing,true);
                _=Notifier.RaiseEvent(Changed,false).HandleFaulted();
            }
            catch(OperationCanceledException)
            {
                throw;
            }
            catch(Exception ex)
            {
                Error=ex.Message;
                Status=MediaStatus.Error;
                Log.Info($"Media failed ({this}): {ex.Message}",LogAspect.Media);
            }
            finally
            {
                loadStopwatch.Stop();
            }
        }
    }
    /// <summary>
    /// CloseInternal runs first, then error, desired resolution and resolution are reset; resetting
    /// Resolution also recomputes Size when the value changes.
    /// </summary>
    protected async Task Close()
    {
        await CloseInternal();
        using(BeginNotifySuspensionScopeLocked(false))
        {
            Error=null;
            DesiredVerticalResolution=Parameters.DesiredVerticalResolution;
            Resolution=default;
            Status=MediaStatus.NotLoaded;
        }
    }
    IMediaParameters IMedia.Parameters=>Parameters;
    MediaStatus _status=MediaStatus.NotLoaded;
    public MediaStatus Status
    {
        get => _status;
        private set
        {
            MediaStatus old=default;
            // SetProperty returning false means the value did not change, so no event is raised.
            if(!Notifier.SetProperty(ref _status,value,ref old))
            {
                return;
            }
            Notifier.RaiseEvent(StatusChanged,new ValueChangeEventArgs<MediaStatus>(old,value));
            OnPropertyChanged();
        }
    }
    Spatial.SizeI _resolution;
    public Spatial.SizeI Resolution
    {
        get => _resolution;
        protected set
        {
            Spatial.SizeI old=default;
            if(!Notifier.SetProperty(ref _resolution,value,ref old))
            {
                return;
            }
            // Size is derived from the resolution's aspect by the media context; an empty
            // resolution clears it.
            if(value.IsEmpty)
            {
                Size=default;
            }
            else
            {
                Size=MediaContext.GetMediaSizeInPoints(value.Aspect);
            }
            OnPropertyChanged();
        }
    }
    Spatial.Size _size;
    public Spatial.Size Size
    {
        get => _size;
        private set=>Notifier.SetProperty(ref _size,value);
    }
    public event System.EventHandler<ValueChangeEventArgs<MediaStatus>>? StatusChanged;
    public event System.EventHandler? Changing;
    public event System.EventHandler? Changed;
    /// <summary>
    /// Example: with LoadTimeout at 30 seconds, a load finishing in 5 seconds returns here, while
    /// one still running at 30 seconds is cancelled and reported as a TimeoutException.
    /// </summary>
    protected sealed override async Task OnFirstReferenceAdded(IExecutionStatus status)
    {
        await base.OnFirstReferenceAdded(status);
        await WaitForAbandonedLoad(status);
        var loadTimeout=MediaContext.LoadTimeout;
        var loadCts=CancellationTokenSource.CreateLinkedTokenSource(status.CancellationToken);
        bool isLoadHandedOff=false;
        try
        {
            var loadStatus=new ExecutionStatus(status,loadCts.Token);
            var openTask=Open(loadStatus);
            // The delay uses the caller's token, so caller cancellation ends the race early and
            // takes the path after the if block.
            var timeoutTask=Task.Delay(loadTimeout,status.CancellationToken);
            var completed=await Task.WhenAny(openTask,timeoutTask);
            if(completed==openTask)
            {
                try
                {
                    // Awaiting surfaces cancellation; other failures were already turned into
                    // status Error inside Open.
                    await openTask;
                }
                catch(OperationCanceledException)
                {
                    await Close();
                    throw;
                }
                return;
            }
            loadCts.Cancel();
            if(status.CancellationToken.IsCancellationRequested)
            {
                // SettleAbandonedLoad takes over disposing loadCts, which the still-running open
                // may use, and isLoadHandedOff stops the finally block from disposing it here.
                _abandonedLoad=SettleAbandonedLoad(openTask,loadCts);
                isLoadHandedOff=true;
                throw new OperationCanceledException(status.CancellationToken);
            }
            // Close is skipped if the open is still running after the grace period.
            if(await WaitForAbandonedOpen(openTask))
            {
                await Close();
            }
            // Cancellation during the grace wait is reported as cancellation rather than as a
            // timeout.
            status.ThrowIfCancellationRequested();
            string path=Parameters.Source.Path;
            string msg=$"The media did not load within {loadTimeout.TotalSeconds:N0} seconds: {path}";
            Log.Warning(msg,LogAspect.Media);
            throw new TimeoutException(msg);
        }
        finally
        {
            if(!isLoadHandedOff)
            {
                loadCts.Dispose();
            }
        }
    }
    static readonly TimeSpan AbandonedLoadGracePeriod=TimeSpan.FromSeconds(10);
    /// <summary>
    /// CompareExchange clears the field only if it still holds this task, so an abandoned load
    /// stored meanwhile is kept.
    /// </summary>
    async Task WaitForAbandonedLoad(IExecutionStatus status)
    {
        var abandoned=Volatile.Read(ref _abandonedLoad);
        if(abandoned==null)
        {
            return;
        }
        await abandoned.WaitAsync(status.CancellationToken);
        Interlocked.CompareExchange(ref _abandonedLoad,null,abandoned);
    }
    /// <summary>
    /// The task is stored rather than awaited, so every failure is logged here, and loadCts is
    /// disposed only after the open has finished or been given up.
    /// </summary>
    async Task SettleAbandonedLoad(Task openTask,CancellationTokenSource loadCts)
    {
        try
        {
            if(await WaitForAbandonedOpen(openTask))
            {
                await Close();
            }
        }
        catch(Exception ex)
        {
            Log.Warning($"Failed to close the media after a cancelled load: {Parameters.Source.Path}",LogAspect.Media,ex.ToString());
        }
        finally
        {
            loadCts.Dispose();
        }
    }
    /// <summary>
    /// Returns true when the open ended within the grace period, including by fault or
    /// cancellation; the filter lets a TimeoutException thrown by the open itself count as ended,
    /// so false means it is still running.
    /// </summary>
    async Task<bool> WaitForAbandonedOpen(Task openTask)
    {
        try
        {
            await openTask.WaitAsync(AbandonedLoadGracePeriod);
            return true;
        }
        catch(TimeoutException) when(!openTask.IsCompleted)
        {
            Log.Warning($"A cancelled media load is still running after {AbandonedLoadGracePeriod.TotalSeconds:N0} seconds; abandoning it: {Parameters.Source.Path}",LogAspect.Media);
            return false;
        }
        catch(Exception)
        {
            return true;
        }
    }
    protected sealed override async Task OnLastReferenceRemoved()
    {
        await base.OnLastReferenceRemoved();
        await Close();
    }
    public IMediaContext MediaContext{get;}
    protected TInfoImpl InfoInternal{get;}
    public TMediaParams Parameters{get;}
    int? _desiredVerticalResolution;
    public int DesiredVerticalResolution
    {
        // Until a value is set, this follows the parameters' resolution.
        get=>_desiredVerticalResolution??Parameters.DesiredVerticalResolution;
        protected set=>_desiredVerticalResolution=value;
    }
    public bool IsFailed=>Status.IsAllFailed();
    public bool IsLoaded=>Status.IsAllLoaded();
    /// <summary>
    /// Checked against the source on every read.
    /// </summary>
    public bool IsMissing=>!Parameters.Source.Exists;
    TInfo IMedia<TMediaParams,TInfo>.Info=>InfoInternal;
    Task? _abandonedLoad;
    public string? Error{get;private set;}
    protected abstract Task OpenInternal(IExecutionStatus status);
    protected abstract Task CloseInternal();
}
