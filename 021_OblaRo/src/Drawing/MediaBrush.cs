/*
 * Paints an IMedia source as a brush, tracking a rotation, a Viewport whose FullSize follows the
 * rotated media size, and a requested resolution that only grows. When the brush gains its first
 * reference it takes a held reference on the media and subscribes to the media's Changing and
 * Changed events. When it loses its last reference it unsubscribes and disposes that held
 * reference without waiting. Viewport, media and rotation changes all pass through OnChanged.
 * EnsureResolution raises RequestedResolution, whose setter runs CheckResolution to ask the media
 * to enhance, or to rebuild the platform instance when the media already exceeds BrushResolution.
 */
using OblaRo.Extensions;

namespace OblaRo.Drawing
{
    public class MediaBrush : Brush, OblaRo.Drawing.Shapes.IHasViewport
    {
        private OblaRo.Media.IMedia _media;
        /// <summary>
        /// Grows only: the private RequestedResolution setter ignores values the current one
        /// already covers.
        /// </summary>
        private OblaRo.Spatial.SizeI _requestedResolution;
        private OblaRo.Spatial.SizeI _brushResolution;
        /// <summary>
        /// Kept in the range [0, 360) by the Rotation setter.
        /// </summary>
        private float _rotation;
        /// <summary>
        /// Set in OnFirstReferenceAdded and cleared in OnLastReferenceRemoved; the Guard checks
        /// there expect these calls to alternate strictly.
        /// </summary>
        private System.IAsyncDisposable _heldMediaReference;
        /// <summary>
        /// The Viewport is owned by the brush and created here, so it is never null; its Changed
        /// event reruns OnChanged.
        /// </summary>
        public MediaBrush()
        {
            Viewport = new OblaRo.Drawing.Shapes.Viewport();
            Viewport.Changed += HandleViewportChanged;
            base.Notifier.SynchronizeNotificationsPermanently();
        }
        /// <summary>
        /// Copies all state except the media, then assigns newMedia through the Media setter so the
        /// usual invalidation and notification run; the platform instance reference is never copied
        /// into the clone.
        /// </summary>
        public MediaBrush Clone(OblaRo.Media.IMedia newMedia, bool deepCopy = false)
        {
            MediaBrush output = (MediaBrush)CloneEmpty();
            CopyTo(output,
                doNotCopyMedia: true,
                copyPlatformInstanceReference: false,
                deepCopy: deepCopy);
            output.Media = newMedia;
            return output;
        }
        /// <summary>
        /// Base state is copied first. The media is then assigned through the destination's Media
        /// setter, which rejects a change while the destination has a reference.
        /// </summary>
        public void CopyTo(MediaBrush destination, bool copyPlatformInstanceReference, bool doNotCopyMedia, bool deepCopy)
        {
            base.CopyTo(destination, copyPlatformInstanceReference, deepCopy);
            if (!doNotCopyMedia &&
                destination is not null)
            {
                destination.Media = Media;
            }
        }
        /// <summary>
        /// Routes any Brush-typed copy to the MediaBrush overload with the media included; if the
        /// destination is not a MediaBrush, nothing is copied at all, not even base state.
        /// </summary>
        public sealed override void CopyTo(Brush destination, bool copyPlatformInstanceReference, bool deepCopy)
        {
            if (destination is MediaBrush target)
            {
                CopyTo(target,
                    copyPlatformInstanceReference: copyPlatformInstanceReference,
                    doNotCopyMedia: false,
                    deepCopy: deepCopy);
            }
        }
        /// <summary>
        /// Only media identity (reference comparison on the interface) and rotation decide
        /// equivalence; Viewport and the resolutions are not compared.
        /// </summary>
        public override bool IsEquivalent(object other, Tolerance tolerance)
        {
            if (other is not MediaBrush target)
            {
                return false;
            }
            if (target.Media != Media ||
                !target.Rotation.IsEquivalent(Rotation))
            {
                return false;
            }
            return true;
        }
        /// <summary>
        /// Takes the larger value in each dimension separately, e.g. requested 1920x1080 with
        /// resolution 1280x1440 becomes 1920x1440, so callers can only widen the request.
        /// </summary>
        public void EnsureResolution(OblaRo.Spatial.SizeI resolution)
        {
            OblaRo.Spatial.SizeI requestedResolution = RequestedResolution;
            int width = System.Math.Max(resolution.Width, requestedResolution.Width);
            int height = System.Math.Max(resolution.Height, requestedResolution.Height);
            RequestedResolution = new OblaRo.Spatial.SizeI(width, height);
        }
        public override Brush CloneEmpty()
        {
            return new MediaBrush();
        }
        /// <summary>
        /// Diagnostic text with the media, the viewport, M= the rotated media resolution and R= the
        /// requested resolution.
        /// </summary>
        public override string ToString()
        {
            return this.ToDiagnostic(Media,
                Viewport,
                $"M=({MediaResolution}); " +
                $"R=({RequestedResolution})");
        }
        /// <summary>
        /// Rotation round-trips through its setter, so it is normalized on load. Viewport is
        /// get-only, so loaded values are copied into the existing instance, and a null value is
        /// ignored.
        /// </summary>
        protected override void FillSerializableFields(OblaRo.Data.IDataFields fields)
        {
            base.FillSerializableFields(fields);
            fields.ForType<MediaBrush>()
                .Add("Rotation", r => r.Rotation, (r, v) => r.Rotation = v)
                .Add("Viewport", r => r.Viewport, (r, v) => v?.CopyTo(r.Viewport, false));
        }
        /// <summary>
        /// Suspending the brush also suspends the owned Viewport, so its changes are held back
        /// together with the brush's.
        /// </summary>
        protected override System.Collections.Generic.IEnumerable<OblaRo.Utils.NotifySuspensionScope> PropagateSuspension()
        {
            return base.PropagateSuspension().Append(
                Viewport.BeginNotifySuspensionScope(true));
        }
        /// <summary>
        /// Synchronization scopes likewise extend to the owned Viewport.
        /// </summary>
        protected override System.Collections.Generic.IEnumerable<OblaRo.Utils.NotifySynchronizationScope> PropagateSynchronization()
        {
            return base.PropagateSynchronization().Append(
                Viewport.BeginNotifySynchronizationScope(true));
        }
        /// <summary>
        /// All steps inside SyncLock happen together. The media is required. If it offers no
        /// reference, cancellation is checked first, so a cancelled caller sees cancellation rather
        /// than the missing-reference error. Events are subscribed only after the reference is
        /// stored.
        /// </summary>
        protected override void OnFirstReferenceAdded(System.Threading.CancellationToken token)
        {
            using (TimedLocker.Lock(SyncLock))
            {
                OblaRo.Media.IMedia media = Media;
                if (media is null)
                {
                    throw new System.InvalidOperationException("Media brush has no source.");
                }
                if (!media.TryHoldReferenceIfAny(out System.IAsyncDisposable heldReference))
                {
                    token.ThrowIfCancellationRequested();
                    Guard.Throw(new System.InvalidOperationException("Media has no reference."));
                }
                Guard.IsNull(_heldMediaReference, nameof(_heldMediaReference));
                _heldMediaReference = heldReference;
                media.Changing += HandleMediaChanging;
                media.Changed += HandleMediaChanged;
            }
            base.OnFirstReferenceAdded(token);
            // CheckResolution runs on a pool thread outside SyncLock, so the caller does not wait
            // for any enhancement; faults go to HandleFaulted under the Drawing log aspect.
            OblaRo.Extensions.TaskExtensions.HandleFaulted(System.Threading.Tasks.Task.Run(() => CheckResolution()), OblaRo.Logging.LogAspect.Drawing);
        }
        /// <summary>
        /// Mirrors OnFirstReferenceAdded. Under the lock it unsubscribes and takes the held
        /// reference out of the field. The disposal is started after the lock is released and is
        /// not awaited; faults are logged.
        /// </summary>
        protected override void OnLastReferenceRemoved()
        {
            System.IAsyncDisposable temp;
            using (TimedLocker.Lock(SyncLock))
            {
                OblaRo.Media.IMedia media = Media;
                if (media is null)
                {
                    throw new System.InvalidOperationException("Media brush has no source.");
                }
                media.Changing -= HandleMediaChanging;
                media.Changed -= HandleMediaChanged;
                Guard.IsNotNull(_heldMediaReference, nameof(_heldMediaReference));
                temp = _heldMediaReference;
                _heldMediaReference = null;
            }
            if (temp is not null)
            {
                OblaRo.Extensions.TaskExtensions.HandleFaulted(temp.DisposeAsync(), OblaRo.Logging.LogAspect.Drawing);
            }
            base.OnLastReferenceRemoved();
        }
        /// <summary>
        /// Reached from the media's Changing event. It drops the platform instance fully before
        /// raising the change.
        /// </summary>
        protected void OnMediaChanged()
        {
            InvalidatePlatformInstance(true);
            OnChanged(true);
        }
        /// <summary>
        /// With no media it only invalidates. Otherwise it first aligns Viewport.FullSize with the
        /// rotated media size. Example: media 1600x900 at rotation 90 gives MediaSize 900x1600; if
        /// FullSize differs, FullSize is set and this call returns without the base notification.
        /// The base OnChanged runs only when the sizes already match or the media size is empty.
        /// </summary>
        protected override void OnChanged(bool raiseEventSynchronously = false)
        {
            if (Media is null)
            {
                InvalidatePlatformInstance(true);
                return;
            }
            OblaRo.Spatial.Size mediaSize = MediaSize;
            if (!mediaSize.IsEmpty &&
                !mediaSize.IsEquivalent(Viewport.FullSize))
            {
                Viewport.FullSize = mediaSize;
                return;
            }
            base.OnChanged(raiseEventSynchronously: raiseEventSynchronously);
        }
        /// <summary>
        /// Does nothing unless RequestedResolution exceeds BrushResolution. It first asks the media
        /// to enhance to the requested height; if the media reports success, the platform instance
        /// is invalidated (argument false) and a synchronous change is raised. Otherwise the same
        /// refresh happens when the media's own resolution already exceeds the brush's.
        /// </summary>
        private void CheckResolution()
        {
            if (!IsBelowRequestedResolution)
            {
                return;
            }
            if (Media?.Enhance(RequestedResolution.Height) is true)
            {
                InvalidatePlatformInstance(false);
                OnChanged(raiseEventSynchronously: true);
                return;
            }
            if (MediaResolution.IsLargerThan(BrushResolution))
            {
                InvalidatePlatformInstance(false);
                OnChanged(raiseEventSynchronously: true);
                return;
            }
        }
        private void HandleViewportChanged(object sender, System.EventArgs e)
        {
            OnChanged(true);
        }
        /// <summary>
        /// Changing from the media invalidates the platform instance fully through OnMediaChanged;
        /// Changed only reruns OnChanged.
        /// </summary>
        private void HandleMediaChanging(object sender, System.EventArgs e)
        {
            OnMediaChanged();
        }
        private void HandleMediaChanged(object sender, System.EventArgs e)
        {
            OnChanged(true);
        }
        private bool IsBelowRequestedResolution
        {
            get
            {
                return RequestedResolution.IsLargerThan(BrushResolution);
            }
        }
        /// <summary>
        /// Assigning the same media does nothing. A different media is rejected through Guard.Throw
        /// while the brush has a reference. Invalidation and the property notification run after
        /// SyncLock is released.
        /// </summary>
        public OblaRo.Media.IMedia Media
        {
            get
            {
                return _media;
            }
            set
            {
                OblaRo.Media.IMedia oldValue = null;
                using (TimedLocker.Lock(SyncLock))
                {
                    if (!Notifier.SetProperty(ref _media, value, ref oldValue))
                    {
                        return;
                    }
                    if (this.HasReference())
                    {
                        Guard.Throw(new System.InvalidOperationException("Media brush cannot have its source changed " +
                            "while in use."));
                    }
                }
                InvalidatePlatformInstance(true);
                OnPropertyChanged(nameof(Media));
            }
        }
        public OblaRo.Drawing.Shapes.Viewport Viewport { get; }
        /// <summary>
        /// Media resolution with width and height swapped for quarter turns, e.g. 1920x1080 at
        /// rotation 270 reads as 1080x1920; with no media or an empty resolution the empty value is
        /// returned unswapped.
        /// </summary>
        public OblaRo.Spatial.SizeI MediaResolution
        {
            get
            {
                OblaRo.Spatial.SizeI output = Media?.Resolution ?? default(OblaRo.Spatial.SizeI);
                if (output.IsEmpty)
                {
                    return output;
                }
                if (this.IsRotatedLeft() ||
                    this.IsRotatedRight())
                {
                    output = new OblaRo.Spatial.SizeI(output.Height, output.Width);
                }
                return output;
            }
        }
        /// <summary>
        /// Same swap as MediaResolution but on the floating size; OnChanged uses this to drive
        /// Viewport.FullSize.
        /// </summary>
        public OblaRo.Spatial.Size MediaSize
        {
            get
            {
                OblaRo.Spatial.Size output = Media?.Size ?? default(OblaRo.Spatial.Size);
                if (output.IsEmpty)
                {
                    return output;
                }
                if (this.IsRotatedLeft() ||
                    this.IsRotatedRight())
                {
                    output = new OblaRo.Spatial.Size(output.Height, output.Width);
                }
                return output;
            }
        }
        public OblaRo.Spatial.SizeI BrushResolution
        {
            get
            {
                return _brushResolution;
            }
            set
            {
                Notifier.SetProperty(ref _brushResolution, value);
            }
        }
        /// <summary>
        /// Normalizes into [0, 360) before storing: -90 becomes 270 and 450 becomes 90. Only a real
        /// change invalidates the platform instance, reruns OnChanged and raises the property
        /// notification.
        /// </summary>
        public float Rotation
        {
            get
            {
                return _rotation;
            }
            set
            {
                while (value < 0.0f)
                {
                    value += 360.0f;
                }
                while (value >= 360.0f)
                {
                    value -= 360.0f;
                }
                float oldRotation = default;
                if (!Notifier.SetProperty(ref _rotation, value, ref oldRotation))
                {
                    return;
                }
                InvalidatePlatformInstance(true);
                OnChanged();
                OnPropertyChanged(nameof(Rotation));
            }
        }
        public OblaRo.Spatial.SizeI RequestedResolution
        {
            get
            {
                return _requestedResolution;
            }
            // Returns early when the current value IsLargerThanOrEqual the new one. After storing
            // a new value, CheckResolution runs synchronously on the setter's thread before
            // RequestedResolution is announced.
            private set
            {
                if (_requestedResolution.IsLargerThanOrEqual(value))
                {
                    return;
                }
                OblaRo.Spatial.SizeI oldResolution = default;
                if (!Notifier.SetProperty(ref _requestedResolution, value, ref oldResolution))
                {
                    return;
                }
                CheckResolution();
                OnPropertyChanged(nameof(RequestedResolution));
            }
        }
    }
}
