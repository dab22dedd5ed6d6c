/*
 * Keeps an ordered list of child drawings under an owner and derives, from all descendants, lists
 * of media drawings, media record sets, annotations, annotatable drawings and media, plus one
 * aggregated media status and a timeline. OnDescendantCollectionChanged rebuilds these lists from
 * scratch. Each list setter skips equal sequences, moves event subscriptions from old items to new
 * ones and raises change events, so changes cascade: media drawings trigger a record-set refresh,
 * and media trigger a status refresh. Interaction events from direct children are re-raised
 * through this list's own events. Transition swaps one child for another and keeps references held
 * until every transition task has finished.
 */
#nullable enable
using System.Runtime.CompilerServices;
using Humanizer;
using OblaRo.Collections;
using OblaRo.Drawing.Animation;
using OblaRo.Drawing.Annotations;
using OblaRo.Drawing.Effects;
using OblaRo.Extensions;
using OblaRo.Graphics;
using OblaRo.Logging;
using OblaRo.Media;
using OblaRo.Models;
using OblaRo.Utils;

namespace OblaRo.Drawing;

/// <summary>
/// Children are indexed by Id through TryGetId, and the list also serves as a timeline source for
/// whoever owns it.
/// </summary>
public abstract class DrawingChildListBase<TChild> : CanvasDrawing.DrawingChildListInternal<TChild>, ITimelineSource, IHasTimeline
    where TChild : CanvasDrawing
{
    private IReadOnlyArray<MediaRecordSet> _descendantMediaRecords = ReadOnlyArray<MediaRecordSet>.Empty;
    private IReadOnlyArray<MediaDrawing> _descendantMediaDrawings = ReadOnlyArray<MediaDrawing>.Empty;
    /// <summary>
    /// These two fields have no initializer, so they hold null until their setters first run in
    /// OnDescendantCollectionChanged.
    /// </summary>
    private IReadOnlyArray<Annotations.Annotation> _descendantAnnotations;
    private IReadOnlyArray<AnnotatedDrawing> _annotatableDescendants;
    private IReadOnlyArray<IMedia> _descendantMedia = ReadOnlyArray<IMedia>.Empty;
    /// <summary>
    /// Starts at default(MediaStatus) and changes only through RefreshMediaStatus.
    /// </summary>
    private MediaStatus _mediaStatus;

    /// <summary>
    /// The index factory receives the list and keys each child by the Id that TryGetId reports.
    /// </summary>
    protected DrawingChildListBase(CanvasDrawing owner)
        : base(owner, l => new KeyedIndex<TChild, int>(TryGetId, l))
    {
        Notifier.SynchronizeNotificationsPermanently();
    }

    protected DrawingChildListBase()
        : base(l => new KeyedIndex<TChild, int>(TryGetId, l))
    {
        Notifier.SynchronizeNotificationsPermanently();
    }

    // -------------------------------------------------------------------------
    // Timeline

    protected TimelineProxy TimelineProxy { get; } = new();

    // -------------------------------------------------------------------------
    // Descendant accessors

    public IReadOnlyArray<MediaDrawing> DescendantMediaDrawings
    {
        get => _descendantMediaDrawings;
        protected set
        {
            var oldValue = _descendantMediaDrawings;

            // Comparing contents rather than references stops a rebuilt but identical array from
            // resubscribing handlers and raising events again.
            if (value.SequenceEqual(oldValue))
                return;

            if (!Notifier.SetProperty(ref _descendantMediaDrawings, value, ref oldValue))
                return;

            // Old handlers are removed before new ones are added, so a drawing present in both
            // arrays ends up with exactly one subscription.
            foreach (var m in oldValue)
                m.RecordChanged -= HandleMediaRecordChanged;

            foreach (var m in value)
                m.RecordChanged += HandleMediaRecordChanged;

            // Record sets are recomputed whenever the set of media drawings actually changes.
            RefreshDescendantMediaRecords();
            OnPropertyChanged(nameof(DescendantMediaDrawings));
        }
    }

    public IReadOnlyArray<MediaRecordSet> DescendantMediaRecords
    {
        get => _descendantMediaRecords;
        private set
        {
            var oldValue = _descendantMediaRecords;

            if (value.SequenceEqual(oldValue))
                return;

            if (!Notifier.SetProperty(ref _descendantMediaRecords, value, ref oldValue))
                return;

            if (oldValue is not null)
            {
                foreach (var descendant in oldValue)
                    descendant.MediaSourceRecord.Deleted -= HandleMediaSourceRecordDeleted;
            }

            foreach (var descendant in value)
                descendant.MediaSourceRecord.Deleted += HandleMediaSourceRecordDeleted;

            // The new array is passed first and the old array second, so items only in value count
            // as added and items only in oldValue count as removed.
            var changes = CollectionChanges.CreateFromDifference(value, oldValue);
            Notifier.RaiseEvent(DescendantMediaRecordsChanged, CollectionChangeEventArgs.Create(changes));
            OnPropertyChanged(nameof(DescendantMediaRecords));
        }
    }

    public IReadOnlyArray<Annotations.Annotation> DescendantAnnotations
    {
        get => _descendantAnnotations;
        // No sequence check or custom event here, unlike the media setters; only SetProperty
        // decides whether a change is reported.
        private set => Notifier.SetProperty(ref _descendantAnnotations, value);
    }

    public IReadOnlyArray<IMedia> DescendantMedia
    {
        get => _descendantMedia;
        private set
        {
            var oldValue = _descendantMedia;

            if (value.SequenceEqual(oldValue))
                return;

            if (!Notifier.SetProperty(ref _descendantMedia, value, ref oldValue))
                return;

            foreach (var d in oldValue)
                d.StatusChanged -= HandleMediaStatusChanged;

            foreach (var d in value)
                d.StatusChanged += HandleMediaStatusChanged;

            // Status is refreshed before DescendantMediaChanged is raised, so its handlers already
            // see the updated MediaStatus.
            RefreshMediaStatus();

            var changes = CollectionChanges.CreateFromDifference(value, oldValue);
            Notifier.RaiseEvent(DescendantMediaChanged, CollectionChangeEventArgs.Create(changes));
            OnPropertyChanged(nameof(DescendantMedia));
        }
    }

    public IReadOnlyArray<AnnotatedDrawing> AnnotatableDescendants
    {
        get => _annotatableDescendants;
        private set => Notifier.SetProperty(ref _annotatableDescendants, value);
    }

    public MediaStatus MediaStatus
    {
        get => _mediaStatus;
        private set
        {
            var oldValue = default(MediaStatus);

            if (!Notifier.SetProperty(ref _mediaStatus, value, ref oldValue))
                return;

            Notifier.RaiseEvent(MediaStatusChanged, new ValueChangeEventArgs<MediaStatus>(oldValue, value));
            OnPropertyChanged(nameof(MediaStatus));
        }
    }

    /// <summary>
    /// Callers get the proxy, not the source timeline, so one stable object stays valid while
    /// RefreshMediaStatus swaps its Source underneath.
    /// </summary>
    public virtual ITimeline Timeline => TimelineProxy;

    // -------------------------------------------------------------------------
    // Refresh

    public void Refresh() => RebuildDescendants(ReadOnly);

    // -------------------------------------------------------------------------
    // Collection modification

    public void Remove(int id)
    {
        // A single id is wrapped in a one-element array and handled by the range overload.
        RemoveRange(ReadOnlyArray.AsReadOnlyArrayOf(id));
    }

    public void RemoveRange(IReadOnlyArray<int> ids)
    {
        // Only current children are matched, so ids that match no child are ignored and duplicate
        // ids still remove a child once; the lookup costs children times ids.
        var identified = ReadOnlyArray.ToReadOnly(ReadOnly.Where(a => ids.Contains(a.Id)));
        RemoveRange(identified);
    }

    // -------------------------------------------------------------------------
    // Debug

    public override string ToString()
    {
        // The diagnostic text shows the child count and the owner.
        return this.ToDiagnostic([$"C={this.Count}; P={this.Owner}"]);
    }

    // -------------------------------------------------------------------------
    // Z-index ordering

    public bool TryGetArrangedZIndexRange(out int min, out int max)
    {
        // Only children the user may arrange count toward the range.
        var arranged = ReadOnlyArray.ToReadOnly(ReadOnly.Where(c => c.CanUserArrange));

        if (arranged.Count == 0)
        {
            // With no arrangeable children both outputs are 0 and the method returns false.
            min = max = 0;
            return false;
        }

        // For arrangeable children with ZIndex 3, 7 and 5, min becomes 3 and max becomes 7.
        min = arranged.Min(r => r.ZIndex);
        max = arranged.Max(r => r.ZIndex);
        return true;
    }

    // -------------------------------------------------------------------------
    // Transitions

    public async Task<CanvasChange> Transition(
        TChild? from,
        TChild? to,
        Transition transition,
        CancellationToken token = default
    )
    {
        // Nothing to do: no endpoints, or from and to are the same instance.
        if ((from is null && to is null) || ReferenceEquals(from, to))
            return CanvasChange.None;

        var disposable = new List<IDisposable>();

        if (from is not null)
        {
            // References to from and all of its descendants are held until the using block ends,
            // which comes after the end event has been raised.
            disposable.AddRange(from.Descendants.SelectToArray(d => d.HoldReference()));
            disposable.Add(from.HoldReference());
        }

        // The snapshot is taken while from is still in the list, so CanvasChange records its state
        // before the swap.
        var snapshot = from is not null ? DrawingState.Create(from) : null;

        using (new DeferredAction(disposable.DisposeEach))
        {
            // Cancellation is checked once here before anything changes; after this point only the
            // handlers that receive the token can react to it.
            token.ThrowIfCancellationRequested();

            var e = new TransitionEventArgs(transition, from, to, token);
            // The begin event is raised before the list changes, and its task is awaited only
            // after the swap.
            var task = Notifier.RaiseEvent(ItemsTransitionBegin, e);

            // ReplaceFirst keeps the child's position; if either endpoint is null or from is not
            // found, to is appended with Add and from is removed separately.
            if (from is null || to is null || !this.ReplaceFirst(from, to))
            {
                if (to is not null)
                {
                    Add(to);
                }

                if (from is not null)
                    Remove(from);
            }

            await task;
            // Handlers of the begin event may add tasks to TransitionTasks, and all of them must
            // finish before the end event.
            await Task.WhenAll(e.TransitionTasks);

            // The end event is not awaited; a fault in it is logged under LogAspect.Drawing
            // instead of being thrown to the caller.
            Notifier.RaiseEvent(ItemsTransitionEnd, e, true).HandleFaulted(LogAspect.Drawing);

            e = null;
        }

        var fromParent = from?.Parent;
        // Asserts that from has no parent once the transition is over; when from is null,
        // fromParent is null as well.
        Guard.IsNull(fromParent);
        return CanvasChange.Create(to, from, snapshot, this, transition);
    }

    // -------------------------------------------------------------------------
    // Descendant rebuilding

    protected void RebuildDescendantMedia(IReadOnlyArray<CanvasDrawing> descendants)
    {
        Guard.DoesNotContainNull(descendants);

        // When Owner is null, the ancestor filter accepts every descendant.
        var owner = Owner;

        // Media is taken only from descendants under the owner that are not being removed, and
        // drawings without media are dropped.
        DescendantMedia = ReadOnlyArray.ToReadOnly(
            descendants
                .Where(d => owner is null || d.HasAncestor(owner))
                .Where(d => !d.IsRemovingSelfOrAncestor())
                .Select(m => m.Media)
                .WhereNotNull()
        );
    }

    protected void RefreshMediaStatus()
    {
        _ = Descendants;

        var timelineSource = FindTimelineSource();
        var timeline = timelineSource?.Timeline;

        // Source is reassigned only when the found timeline differs, and a missing timeline falls
        // back to Timeline.Empty.
        var old = TimelineProxy.Source;

        if (!ReferenceEquals(timeline, old))
            TimelineProxy.Source = timeline ?? Animation.Timeline.Empty;

        // A MediaDrawing source with media decides the status by itself; otherwise the statuses of
        // all DescendantMedia are aggregated.
        var mediaDrawing = timelineSource as MediaDrawing;
        MediaStatus = mediaDrawing?.Media?.Status
            ?? DescendantMedia
                .Select(m => m.Status)
                .Aggregate();
    }

    private void RefreshDescendantMediaRecords()
    {
        var owner = Owner;

        // Uses the same owner and removal filters as RebuildDescendantMedia, applied to drawings
        // that carry a record set.
        DescendantMediaRecords = ReadOnlyArray.ToReadOnly(
            Descendants.OfType<IMediaRecordDrawing>()
                .Where(d => owner is null || d.HasAncestor(owner))
                .Where(d => !d.IsRemovingSelfOrAncestor())
                .Select(m => m.RecordSet)
        );
    }

    // -------------------------------------------------------------------------
    // Source timeline lookup (override for custom behaviors)

    protected virtual ITimelineSource? FindTimelineSource()
    {
        // Children are scanned last to first, so with children A, B and C where A and C both have
        // a timeline source, C's source is returned.
        foreach (var child in ReadOnly.Reverse())
        {
            child.FindSourceTimeline(out var source);

            if (source is not null)
            {
                return source;
            }
        }

        return null;
    }

    // -------------------------------------------------------------------------
    // Event subscriptions

    protected override void OnEndChangingOverride(ICollectionChanges<TChild> changes)
    {
        // Base handling runs first, then handlers are attached to added children and detached from
        // removed ones.
        base.OnEndChangingOverride(changes);
        Guard.DoesNotContainNull(changes.Added);
        Guard.DoesNotContainNull(changes.Removed);

        foreach (var added in changes.Added)
        {
            // Only AnnotatedDrawing children report media changes, so only they get the media
            // handlers.
            if (added is AnnotatedDrawing annotated)
            {
                annotated.MediaChanged += HandleItemMediaChanged;
                annotated.DescendantMediaChanged += HandleItemDescendantMediaChanged;
            }

            added.InteractionBegin += HandleItemInteractionBegin;
            added.InteractionEnd += HandleItemInteractionEnd;
            added.InteractionCancel += HandleInteractionCancel;
        }

        foreach (var removed in changes.Removed)
        {
            if (removed is AnnotatedDrawing annotated)
            {
                annotated.MediaChanged -= HandleItemMediaChanged;
                annotated.DescendantMediaChanged -= HandleItemDescendantMediaChanged;
            }

            removed.InteractionBegin -= HandleItemInteractionBegin;
            removed.InteractionEnd -= HandleItemInteractionEnd;
            removed.InteractionCancel -= HandleInteractionCancel;
        }
    }

    protected override void OnDescendantCollectionChanged(
        ICollectionChanges<CanvasDrawing> changes
    )
    {
        base.OnDescendantCollectionChanged(changes);

        // The changes argument is not used for the lists; every list is rebuilt from the full
        // Descendants collection, and one descendant may land in several lists.
        var descendants = Descendants;
        Guard.DoesNotContainNull(descendants);

        var media = new List<MediaDrawing>();
        var annotations = new List<Annotations.Annotation>();
        var annotatable = new List<AnnotatedDrawing>();

        foreach (var descendant in descendants)
        {
            if (descendant is MediaDrawing m)
            {
                media.Add(m);
            }

            if (descendant is Annotations.Annotation a)
            {
                annotations.Add(a);
            }

            // Annotated drawings that cannot have child annotations are left out.
            if (descendant is AnnotatedDrawing ad && ad.CanHaveChildAnnotations)
            {
                annotatable.Add(ad);
            }
        }

        DescendantAnnotations = ReadOnlyArray.AsReadOnlyArray(annotations);
        // Setting media drawings also refreshes record sets through their setter, and media are
        // rebuilt last.
        DescendantMediaDrawings = ReadOnlyArray.AsReadOnlyArray(media);
        AnnotatableDescendants = ReadOnlyArray.AsReadOnlyArray(annotatable);

        RebuildDescendantMedia(descendants);
    }

    // -------------------------------------------------------------------------
    // Event handlers

    private void HandleMediaSourceRecordDeleted(object? sender, EventArgs e)
    {
        // Only senders that are IMediaSourceRecord are reported, each as a one-element array, and
        // the event is invoked directly, not through Notifier.
        if (sender is IMediaSourceRecord record)
        {
            DescendantMediaRecordsDeleted?.Invoke(
                this,
                new(ReadOnlyArray.AsReadOnlyArrayOf(record))
            );
        }
    }

    private void HandleItemDescendantMediaChanged(object? sender, EventArgs e)
    {
        // The full Descendants list is passed here, as in OnDescendantCollectionChanged.
        RebuildDescendantMedia(Descendants);
    }

    /// <summary>
    /// A child whose own media changes calls for the same full media rebuild as a descendant
    /// change.
    /// </summary>
    private void HandleItemMediaChanged(object? sender, EventArgs e)
    {
        RebuildDescendantMedia(Descendants);
    }

    /// <summary>
    /// Any single media status change causes the whole status and timeline lookup to be recomputed.
    /// </summary>
    private void HandleMediaStatusChanged(object? sender, ValueChangeEventArgs<MediaStatus> e)
    {
        RefreshMediaStatus();
    }

    private void HandleItemInteractionBegin(object? sender, EventArgs e)
    {
        // The cast relies on these handlers being attached only to child drawings in
        // OnEndChangingOverride.
        Notifier.RaiseEvent(
            ItemInteractionBegin,
            ItemEventArgs.Create((CanvasDrawing)sender!)
        );
    }

    private void HandleItemInteractionEnd(object? sender, EventArgs e)
    {
        Notifier.RaiseEvent(
            ItemInteractionEnd,
            ItemEventArgs.Create((CanvasDrawing)sender!)
        );
    }

    private void HandleInteractionCancel(object? sender, EventArgs e)
    {
        Notifier.RaiseEvent(
            ItemInteractionCancel,
            ItemEventArgs.Create((CanvasDrawing)sender!)
        );
    }

    /// <summary>
    /// A record change in any media drawing recomputes every record set, not just that drawing's.
    /// </summary>
    private void HandleMediaRecordChanged(object? sender, EventArgs e)
    {
        RefreshDescendantMediaRecords();
    }

    // -------------------------------------------------------------------------
    // Events

    public event EventHandler<ValueChangeEventArgs<MediaStatus>>? MediaStatusChanged;
    public event EventHandler<CollectionChangeEventArgs<MediaRecordSet>>?
        DescendantMediaRecordsChanged;
    public event EventHandler<ItemsEventArgs<IMediaRecordWithFile>>? DescendantMediaRecordsDeleted;
    public event EventHandler<CollectionChangeEventArgs<IMedia>>? DescendantMediaChanged;
    public event EventHandler<TransitionEventArgs>? ItemsTransitionBegin;
    public event EventHandler<TransitionEventArgs>? ItemsTransitionEnd;
    public event EventHandler<ItemEventArgs<CanvasDrawing>>? ItemInteractionBegin;
    public event EventHandler<ItemEventArgs<CanvasDrawing>>? ItemInteractionEnd;
    public event EventHandler<ItemEventArgs<CanvasDrawing>>? ItemInteractionCancel;

    // -------------------------------------------------------------------------
    // Id key generator

    private static bool TryGetId(CanvasDrawing? d, out int id)
    {
        // A null drawing gives id 0 and false, so only non-null drawings report a key.
        id = d?.Id ?? default;
        return d is not null;
    }
}
