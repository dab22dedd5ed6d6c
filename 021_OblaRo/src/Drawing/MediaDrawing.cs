/*
 * Shows one media record set as a filled rectangle sized to the media, and loads annotation
 * "treatment" data from an XML file on top of it. LoadSource first takes a media reference and
 * asks the media provider for a platform drawing. When the media record is an annotation record,
 * it then reads the treatment file, gives every drawing id in it a fresh id, and copies it onto
 * this drawing on the first load or when it differs. While the drawing is bound to a canvas, weak
 * "Changed" subscriptions on the records do three things: refresh the shape, reload the treatment
 * when the file's write time moves forward, and swap this drawing out of its parent when the
 * source file path changes. Missing and errored records collect in two lists, and either list
 * being non-empty makes HasFailedMedia true.
 */
using OblaRo.Collections;
using OblaRo.Dto;
using OblaRo.Dto.Drawing;
using TreatmentDto = OblaRo.Dto.Drawing.TreatmentDto;
using DrawingDto = OblaRo.Dto.Drawing.DrawingDto;
using AnnotationDto = OblaRo.Dto.Drawing.AnnotationDto;
using EffectDto = OblaRo.Dto.Drawing.EffectDto;
using OblaRo.Drawing.Annotations;
using OblaRo.Drawing.Shapes;
using OblaRo.Extensions;
using OblaRo.IO;
using OblaRo.Logging;
using OblaRo.Media;
using OblaRo.Models;
using OblaRo.Services;
using OblaRo.Spatial;
using OblaRo.Utils;

namespace OblaRo.Drawing;

public class MediaDrawing : AnnotatedDrawing, IMediaRecordDrawing
{
    /// <summary>
    /// Layout set explicitly for the parent; while null, ParentLayout reports the current parent's
    /// layout instead.
    /// </summary>
    private Layout _parentLayout;
    /// <summary>
    /// Nullable so that, while unset, IsParentContentLocked follows the parent MediaPane's own
    /// lock.
    /// </summary>
    private bool? _isParentContentLocked;
    /// <summary>
    /// Raised as soon as a load attempt passes the early checks, before the file is read, so a
    /// failed attempt still blocks later loads that are not forced.
    /// </summary>
    private bool _hasLoadedAnnotations;
    /// <summary>
    /// Media size seen by the previous OnMediaChanged; used to tell whether the shape still matches
    /// the old media size.
    /// </summary>
    private Size _lastMediaSize;
    private float _lastMediaRotation;
    /// <summary>
    /// UTC write time of the treatment file last loaded or marked as written; MediaRecord_Changed
    /// reloads only for a strictly newer time.
    /// </summary>
    private DateTime _lastTreatmentWriteTime;
    private MediaRecordSet _recordSet;
    /// <summary>
    /// Disposes the weak subscriptions made by RebindRecordSet; null while unbound.
    /// </summary>
    private DeferredAction _recordSetSub;

    /// <summary>
    /// Both records are checked with Guard before any state is set. The assignment runs the
    /// RecordSet setter. Users may zoom and pan but not drag or select. ResetShape sizes the shape
    /// only if the media size is already known.
    /// </summary>
    public MediaDrawing(MediaRecordSet record) : base(new FilledStyle())
    {
        var mediaRecord = record.MediaRecord;
        var sourceRecord = record.MediaSourceRecord;

        Guard.IsNotNull(mediaRecord, nameof(mediaRecord));
        Guard.IsNotNull(sourceRecord, nameof(sourceRecord));

        RecordSet = record;
        CanUserZoom = true;
        CanUserPan = true;
        CanUserDrag = false;
        CanUserSelect = false;

        ResetShape();
    }

    /// <summary>
    /// Only a MediaDrawing destination receives the lock, the record set and the write time.
    /// Passing _hasLoadedAnnotations marks the copy as loaded when this drawing is, so the copy
    /// will not read the file again unless the load is forced.
    /// </summary>
    public override void CopyTo(CanvasDrawing destination, bool doNotIncludeChildren, bool doNotCopyMedia, bool copyPlatformInstanceReference, bool deepCopy)
    {
        base.CopyTo(destination, doNotIncludeChildren, doNotCopyMedia, copyPlatformInstanceReference, deepCopy);

        if (destination is not MediaDrawing mediaDrawing) {
            return;
        }

        mediaDrawing.IsParentContentLocked = IsParentContentLocked;
        mediaDrawing.ReplaceRecord(RecordSet, _hasLoadedAnnotations);
        mediaDrawing._lastTreatmentWriteTime = _lastTreatmentWriteTime;
    }

    /// <summary>
    /// The loaded flag is raised before the equivalence test, so it applies even when the record is
    /// unchanged; this method never clears it. RecordChanged fires only when the new record set
    /// differs.
    /// </summary>
    public void ReplaceRecord(MediaRecordSet record, bool setTreatmentsAsLoaded = false)
    {
        var mediaRecord = record.MediaRecord;
        var sourceRecord = record.MediaSourceRecord;
        Guard.IsNotNull(sourceRecord, nameof(sourceRecord));
        Guard.IsNotNull(mediaRecord, nameof(mediaRecord));

        if (setTreatmentsAsLoaded) {
            _hasLoadedAnnotations = true;
        }

        if (record.IsEquivalent(RecordSet)) {
            return;
        }

        RecordSet = record;

        base.Notifier.RaiseEvent(RecordChanged);
    }

    /// <summary>
    /// Stores the treatment file's current write time, so MediaRecord_Changed will not reload until
    /// the file is written again. Does nothing without a context, or when the path lookup fails.
    /// </summary>
    public void MarkTreatmentWritten(ICanvasContext canvasContext = null)
    {
        var context = canvasContext ?? CanvasContext;
        if (context == null) {
            return;
        }

        IAnnotationRecord annotationRecord = RecordSet.MediaRecord as IAnnotationRecord;
        if (annotationRecord != null && TryGetTreatmentPath(annotationRecord, out _, out var writeTime, context)) {
            _lastTreatmentWriteTime = writeTime;
        }
    }

    /// <summary>
    /// Media loads first; annotations load only for an annotation record. LoadAnnotations is
    /// synchronous and throws if the token is already cancelled.
    /// </summary>
    public async Task LoadSource(ICanvasContext canvasContext, CancellationToken token)
    {
        await LoadMediaSource(canvasContext, token);

        IAnnotationRecord annotator = RecordSet.MediaRecord as IAnnotationRecord;

        if (annotator != null) {
            LoadAnnotations(canvasContext, token: token);
        }
    }

    /// <summary>
    /// Returns true only when the shape was replaced; false when the media size is unknown or the
    /// new rectangle already equals the shape.
    /// </summary>
    public sealed override bool ResetShape()
    {
        if (!TryGetMediaSize(out var mediaSize)) {
            return false;
        }

        var rect = new Rectangle(mediaSize);
        if (rect.IsEquivalent(Shape))
        {
            return false;
        }

        Shape = rect;

        return true;
    }

    public sealed override bool IsEquivalent(object other, Tolerance tolerance)
    {
        return IsEquivalent(other, false, tolerance);
    }

    /// <summary>
    /// With doNotCompareMediaRecord set, only base state and type are compared, and the record sets
    /// are ignored.
    /// </summary>
    public bool IsEquivalent(object other, bool doNotCompareMediaRecord, Tolerance tolerance)
    {
        if (!base.IsEquivalent(other, tolerance)) {
            return false;
        }

        if (other is not MediaDrawing drawing) {
            return false;
        }

        if (doNotCompareMediaRecord) {
            return true;
        }

        return RecordSet.IsEquivalent(drawing.RecordSet, tolerance);
    }

    protected override Layout CreateDefaultLayout()
    {
        return new FitLayout();
    }

    /// <summary>
    /// An explicit or inherited layout is pushed onto the new parent before base binding. A pane
    /// lock is only ever switched on here, never off.
    /// </summary>
    protected override void BindParent(CanvasDrawing parent)
    {
        Layout layout = ParentLayout;

        if (layout != null) {
            parent.Layout = layout;
        }

        if (IsParentContentLocked && parent is MediaPane mediaPane)
        {
            mediaPane.IsContentLocked = true;
        }

        base.BindParent(parent);
    }

    /// <summary>
    /// Record subscriptions exist only while the drawing is bound to a canvas.
    /// </summary>
    protected override void BindCanvas(Canvas canvas)
    {
        base.BindCanvas(canvas);

        RebindRecordSet();
    }

    protected override void UnbindCanvas(Canvas canvas)
    {
        // Subscriptions are dropped before base unbinding.
        UnbindRecordSet();

        base.UnbindCanvas(canvas);
    }

    protected override void OnFillChanged(ChangeEventArgs<Brush> e)
    {
        // A new fill can bring media whose final size no longer matches the shape.
        CheckShape();

        base.OnFillChanged(e);
    }

    protected override void OnMediaChanged()
    {
        CheckShape();
        OnPropertyChanged(nameof(IsValid));

        if (!TryGetMediaSize(out var mediaSize)) {
            return;
        }

        // Example: shape 800x600, previous media 800x600, new media 1024x768. The shape still
        // equals the old media size, so it is fitted within the new 1024x768 extent. A shape
        // resized to 400x300 is left alone, and only OnBoundsChanged is raised.
        Size lastMediaSize = _lastMediaSize;
        if (!_lastMediaSize.IsEquivalent(mediaSize))
        {
            _lastMediaSize = mediaSize;

            // Notifications are suspended while the shape is adjusted.
            using (BeginNotifySuspensionScope()) {
                if (Shape.Size.IsEquivalent(lastMediaSize)) {
                    Shape.FitWithinBounds(new Extent(mediaSize));
                }
                else {
                    OnBoundsChanged();
                }
            }
        }

        // Rotation comes from the source record's attributes and defaults to 0. It is stored and
        // applied only when the fill is a MediaBrush, so the same value is tried again on the next
        // change.
        float mediaRotation = (((IMediaRecord)RecordSet.MediaSourceRecord)?.Attributes as IAnnotateableAttributes)?.RotationDegrees ?? 0f;
        if (!_lastMediaRotation.IsEquivalent(mediaRotation) && Style.Fill is MediaBrush mediaBrush) {
            _lastMediaRotation = mediaRotation;
            mediaBrush.Rotation = mediaRotation;
        }

        base.OnMediaChanged();
    }

    protected override void OnShapeChanging()
    {
        // The mask follows the shape on every shape change, before base handling.
        Mask = Shape;

        base.OnShapeChanging();
    }

    /// <summary>
    /// A forced reload ignores the loaded flag, but failed media still blocks it.
    /// </summary>
    private void LoadAnnotations(ICanvasContext canvasContext, bool forceReload = false, CancellationToken token = default)
    {
        token.ThrowIfCancellationRequested();

        // Parsed as (not forced and already loaded) or failed media.
        if (!forceReload && _hasLoadedAnnotations || HasFailedMedia)
        {
            return;
        }

        // The previous flag is kept so that the first load copies the file even when it already
        // matches.
        var wereTreatmentsLoaded = _hasLoadedAnnotations;
        _hasLoadedAnnotations = true;

        if (token.IsCancellationRequested)
        {
            return;
        }

        // If the case cannot be held, this returns with the flag already raised, so only a forced
        // call retries.
        if (!canvasContext.Case.TryHold(out var holder)) {
            return;
        }

        using (holder)
        {
            IAnnotationRecord treatment = RecordSet.MediaRecord as IAnnotationRecord;

            // Callers reach this only for annotation records; Guard enforces it.
            Guard.IsNotNull(treatment, nameof(treatment));

            var isTreated = treatment.IsTreatmentFileRequired();
            var fileManager = canvasContext.FileManager;
            var treatmentIsReal = TryGetTreatmentPath(
                treatment, out string path, out var writeTime, canvasContext);

            // The file is required but was not found. An invalid path is recorded as errored, and
            // a valid path with no file as missing. In both cases nothing is loaded.
            if (!treatmentIsReal && isTreated)
            {
                if (!fileManager.IsMediaPath(path, MediaType.Annotation))
                {
                    Log.Info("Treatment path is not valid.");
                    ErroredMediaInternal.Add(treatment);
                    return;
                }

                if (!fileManager.IsFile(path))
                {
                    Log.Info("Treatment file does not exist.");

                    MissingMediaInternal.Add(treatment);
                }

                return;
            }

            // Rotation is captured before the DTO is copied onto this drawing. It is re-applied at
            // the end to this drawing's and each child's media brush.
            var mediaRotation = DrawingExtensions.GetFill(this) is MediaBrush fill ? fill.Rotation : 0f;

            if (treatmentIsReal)
            {
                try
                {
                    // The write time is stored before parsing, so a file that fails to parse still
                    // counts as seen; only a newer write triggers another reload.
                    _lastTreatmentWriteTime = writeTime;
                    var loaded = XmlUtil.Load<TreatmentDto>(path);
                    var hasChanges = !IsEquivalent(loaded);

                    // Copies on the first load even when equivalent; on a forced reload, only when
                    // something differs.
                    if (!wereTreatmentsLoaded || hasChanges)
                    {
                        // Maps old file ids to fresh ids. All ids are reassigned first (media,
                        // then every annotation tree), and only then are owner ids rewritten. This
                        // lets an effect refer to a drawing that appears later in the file.
                        var idMap = new Dictionary<int, int>();
                        _ = CanvasDrawing.NextId;

                        DrawingDto media = loaded.Media;
                        ReassignIds(media, idMap);
                        if (loaded.Annotations != null)
                        {
                            foreach (AnnotationDto annotationDto in loaded.Annotations)
                            {
                                ReassignIds(annotationDto, idMap);
                            }

                            foreach (AnnotationDto annotationDto in loaded.Annotations)
                            {
                                UpdateOwnerIds(annotationDto, idMap);
                            }
                        }
                        UpdateOwnerIds(media, idMap);

                        // Copies the renumbered DTO onto this drawing.
                        loaded.CopyTo(this, false);                        
                    }
                }
                catch
                {
                    if (treatment != null)
                    {
                        // The record is marked errored and the exception still reaches the caller.
                        ErroredMediaInternal.Add(treatment);
                    }

                    throw;
                }
            }

            // The list is the children plus this drawing; only fills that are MediaBrush get the
            // captured rotation.
            foreach (MediaBrush brush in ReadOnlyArray.Append(Children.ReadOnly, new CanvasDrawing[] { this }).Select(d => DrawingExtensions.GetFill(d)).OfType<MediaBrush>()) {
                brush.Rotation = mediaRotation;
            }
        }
    }

    /// <summary>
    /// A DTO MediaId that parses and differs from this record's id means not equivalent; an
    /// unparseable id skips that test. Otherwise the DTO is applied to an empty clone, and its
    /// state is compared with this drawing's.
    /// </summary>
    private bool IsEquivalent(TreatmentDto dto)
    {
        if (MediaId.TryParse(dto.MediaId, out var dtoId) && dtoId != RecordSet.MediaRecord?.MediaId) {
            return false;
        }

        MediaDrawing clone = (MediaDrawing)CloneEmpty();
        dto.CopyTo(clone, false);

        var children = Children.ReadOnly;
        var cloneChildren = clone.Children.ReadOnly;

        if (children.Count != cloneChildren.Count) {
            return false;
        }

        if (!clone.Layout.IsEquivalent(Layout)) {
            return false;
        }

        // Only a lock in the DTO that this drawing lacks counts as a difference; the reverse does
        // not.
        if (clone.IsParentContentLocked && !IsParentContentLocked) {
            return false;
        }

        // The clone has no parent, so its ParentLayout comes only from the DTO. A DTO without a
        // parent layout is never equivalent.
        if (clone.ParentLayout?.IsEquivalent(Parent?.Layout ?? ParentLayout) != true) {
            return false;
        }

        for (int i = 0; i < children.Count; i++) {
            CanvasDrawing child = children[i];
            CanvasDrawing cloneChild = cloneChildren[i];

            if (child.GetType() != cloneChild.GetType()) {
                return false;
            }

            if (!child.Shape.IsEquivalent(cloneChild.Shape)) {
                return false;
            }

            if (!child.Layout.IsEquivalent(cloneChild.Layout)) {
                return false;
            }

            if (!child.Style.GetType().Equals(cloneChild.Style.GetType())) {
                return false;
            }

            // When both children fill with media brushes, only the viewports are compared, and the
            // full style comparison is skipped.
            if (DrawingExtensions.GetFill(child) is MediaBrush mediaBrush &&
                DrawingExtensions.GetFill(cloneChild) is MediaBrush mediaBrushClone)
            {
                if (mediaBrush.Viewport.IsEquivalent(mediaBrushClone.Viewport)) {
                    continue;
                }

                return false;
            }

            if (!child.Style.IsEquivalent(cloneChild.Style)) {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// An id already in the map reuses its new id, so two DTOs with the same old id get the same
    /// new id. Source and Connector always take fresh ids through map.Add, which throws if that old
    /// id is already mapped. Nested annotations are renumbered recursively with the same map.
    /// </summary>
    private void ReassignIds<TDrawing>(Dto.Drawing.DrawingBaseDto<TDrawing> a, Dictionary<int, int> map) where TDrawing : CanvasDrawing
    {
        if (a == null) {
            return;
        }

        int nextId;

        if (map.TryGetValue(a.Id, out int newId)) {
            nextId = newId;
        }
        else {
            nextId = CanvasDrawing.NextId;
            map.Add(a.Id, nextId);
        }

        a.Id = nextId;

        if (a is AnnotationDto annotationDto)
        {
            // a.OwnerId not populated yet

            if (annotationDto.Source != null) {
                nextId = CanvasDrawing.NextId;
                map.Add(annotationDto.Source.Id, nextId);
                annotationDto.Source.Id = nextId;
            }

            if (annotationDto.Connector != null) {
                nextId = CanvasDrawing.NextId;
                map.Add(annotationDto.Connector.Id, nextId);
                annotationDto.Connector.Id = nextId;
            }
            
            if (annotationDto.Annotations != null) {
                foreach (AnnotationDto c in annotationDto.Annotations) {
                    ReassignIds(c, map);
                }
            }
        }
    }

    /// <summary>
    /// Rewrites effect owner ids through the map; runs after ReassignIds has filled it. Example: an
    /// owner of 8, where 8 was renumbered, gets the new id. An owner of 99 that never appeared in
    /// the file becomes null. Effects without an owner are left as they are.
    /// </summary>
    private void UpdateOwnerIds<TDrawing>(Dto.Drawing.DrawingBaseDto<TDrawing> a, Dictionary<int, int> map) where TDrawing : CanvasDrawing
    {
        if (a == null) {
            return;
        }

        if (a.Effects != null) {
            foreach (EffectDto ed in a.Effects) {
                // Effects hold the owner as a DTO value, while media effects below read it through
                // Value.
                if (ed.OwnerId.TryGetValue<int>(out int oldId)) {
                    if (map.TryGetValue(oldId, out int newId)) {
                        ed.OwnerId = Dto.Dto.Create(newId);
                    }
                    else {
                        ed.OwnerId = null;
                    }
                }
            }
        }

        if (a is AnnotationDto annotationDto)
        {
            if (annotationDto.MediaEffects != null) {
                foreach (EffectDto ed in annotationDto.MediaEffects) {
                    if (ed.OwnerId != null) {
                        if (map.TryGetValue(ed.OwnerId.Value, out int newId)) {
                            ed.OwnerId = Dto.Dto.Create(newId);
                        }
                        else {
                            ed.OwnerId = null;
                        }
                    }
                }
            }

            if (annotationDto.Annotations != null) {
                foreach (AnnotationDto c in annotationDto.Annotations) {
                    UpdateOwnerIds(c, map);
                }
            }
        }
    }

    /// <summary>
    /// On any early failure, path stays empty and the time stays default. Path is set to the found
    /// path even if later checks fail, so LoadAnnotations can classify it. Returns true only for an
    /// annotation media path whose file exists; the time is the file's UTC last write.
    /// </summary>
    private static bool TryGetTreatmentPath(
        IAnnotationRecord record,
        out string path,
        out DateTime lastWriteTimeUtc,
        ICanvasContext canvasContext)
    {
        path = string.Empty;
        lastWriteTimeUtc = default;

        if (record == null || canvasContext == null) {
            return false;
        }

        if (!canvasContext.Case.TryHold(out var caseContext)) {
            return false;
        }

        using (caseContext) {
            if (!record.TryFindExistingMediaPath(out var existingPath)) {
                return false;
            }

            path = existingPath;

            var fileManager = canvasContext.FileManager;
            if (path == null || !fileManager.IsMediaPath(path, MediaType.Annotation)) {
                return false;
            }

            var exists = fileManager.IsFile(path);
            if (exists) {
                var info = new FileInfo(path);
                lastWriteTimeUtc = info.LastWriteTimeUtc;
            }

            return exists;
        }
    }

    private async Task LoadMediaSource(ICanvasContext canvasContext, CancellationToken token)
    {
        IMedia media = Media;
        MediaRecordSet rs = RecordSet;

        // Without media, a non-empty record set is recorded as errored.
        if (media == null)
        {
            if (!rs.IsEmpty) {
                ErroredMediaInternal.Add(rs.MediaSourceRecord);
            }

            return;
        }

        if (rs.MediaRecord is IAnnotationRecord annotateer) {
            // The lock from the record's attributes is only ever switched on here.
            if (annotateer.Attributes?.IsPaneContentLocked == true) {
                IsParentContentLocked = true;
            }
        }

        token.ThrowIfCancellationRequested();

        if (!TryHoldReferenceIfAny(out var reference)) {
            return;
        }

        using (reference) {
            // The media reference covers the status check and the platform drawing request. The
            // finally block releases it even on cancellation or error.
            await media.AddReference(token);

            try {
                MediaStatus mediaStatus = media.Status;

                // Incomplete media on a non-empty set is recorded: Missing status goes to the
                // missing list, and any other status to the errored list.
                if (!rs.IsEmpty && !mediaStatus.IsAllLoaded())
                {
                    if (mediaStatus == MediaStatus.Missing) {
                        MissingMediaInternal.Add(rs.MediaSourceRecord);
                    }
                    else {
                        ErroredMediaInternal.Add(rs.MediaSourceRecord);
                    }
                }

                token.ThrowIfCancellationRequested();

                MediaContext?.MediaProvider.GetPlatformDrawing(this, canvasContext);
            }
            finally {
                await media.RemoveReference();
            }
        }
    }

    private void CheckShape()
    {
        // Acts only once the fill is a MediaBrush whose media status is final. The shape is reset
        // when it is empty, or when it is not cropped and differs from the media size.
        if (DrawingExtensions.GetFill(this) is MediaBrush brush && brush.Media?.Status.IsFinal() is true)
        {
            if (Shape.IsEmpty || !this.IsCropped() && TryGetMediaSize(out var mediaSize) && !mediaSize.IsEquivalent(Shape.Size))
            {
                ResetShape();
            }
        }
    }

    /// <summary>
    /// Without a held reference, nothing is rebound here; BindCanvas subscribes when the drawing is
    /// bound.
    /// </summary>
    protected virtual void OnRecordSetChanged()
    {
        if (this.HasReference())
        {
            RebindRecordSet();
        }
    }

    private void RebindRecordSet()
    {
        // Old subscriptions are disposed first, so switching records never leaves handlers on the
        // previous set.
        UnbindRecordSet();

        if (!RecordSet.IsEmpty)
        {
            MediaRecordSet recordSet = RecordSet;

            var s1 = recordSet.MediaRecord?.WeakSubscribe("Changed", MediaRecord_Changed);
            var s2 = recordSet.MediaSourceRecord?.WeakSubscribe("Changed", MediaSourceRecord_Changed);
            // Subscribes to the parent of the source record only when that record is an IL2Media;
            // any of the four subscriptions may be null.
            var s3 = (recordSet.MediaSourceRecord as IL2Media)?.Parent?.WeakSubscribe("Changed", MediaSourceRecordParent_Changed);
            var s4 = recordSet.SceneRecord?.WeakSubscribe("Changed", SceneRecord_Changed);

            _recordSetSub = new DeferredAction(() => {
                s1?.Dispose();
                s2?.Dispose();
                s3?.Dispose();
                s4?.Dispose();
            });
        }
    }

    private void UnbindRecordSet()
    {
        _recordSetSub?.Dispose();
        _recordSetSub = null;
    }

    /// <summary>
    /// Compares the source record's existing file path with the path the loaded media came from.
    /// When they are not the same file, ReloadMedia starts without being awaited, its faults go to
    /// HandleFaulted, and true is returned. The path stays null when the record is not file-backed.
    /// </summary>
    private bool CheckPath()
    {
        ICanvasContext ctx = CanvasContext;
        MediaRecordSet recordSet = RecordSet;

        if (!recordSet.IsEmpty && ctx != null) {
            string? path = null;
            (recordSet.MediaSourceRecord as IMediaRecordWithFile)?.TryFindExistingMediaPath(out path);
            var source = Media?.Parameters.Source.Path;
            if (!ctx.MediaContext.FileManager.Paths.Comparer.IsSameFile(path, source)) {
                ReloadMedia(recordSet, ctx).HandleFaulted();
                return true;
            }
        }

        return false;
    }

    private void SceneRecord_Changed(object sender, EventArgs e)
    {
        OnMediaChanged();
    }

    private void MediaSourceRecord_Changed(object sender, EventArgs e)
    {
        OnMediaChanged();
    }

    private void MediaSourceRecordParent_Changed(object sender, EventArgs e)
    {
        CheckPath();
    }

    /// <summary>
    /// A treatment file written after the last load or mark forces a reload. If the source path
    /// also changed, the drawing is being replaced, so OnMediaChanged is skipped. With an empty set
    /// or no context, only OnMediaChanged runs.
    /// </summary>
    private void MediaRecord_Changed(object sender, EventArgs e)
    {
        ICanvasContext ctx = CanvasContext;
        MediaRecordSet recordSet = RecordSet;

        if (!recordSet.IsEmpty && ctx != null) {

            // Refresh treatment from file write-time, check for external changes

            if (recordSet.MediaRecord is IAnnotationRecord record &&
                TryGetTreatmentPath(record, out _, out var writeTime, ctx))
            {
                if (writeTime > _lastTreatmentWriteTime) {
                    LoadAnnotations(ctx, true);
                }
            }

            if (CheckPath()) {
                return;
            }
        }

        OnMediaChanged();
    }

    /// <summary>
    /// Asks the provider for a new drawing of the same source record and proceeds only when exactly
    /// one comes back. A reference is held on the new drawing while it is prepared and swapped into
    /// the parent in place of this one.
    /// </summary>
    private async Task ReloadMedia(MediaRecordSet recordSet, ICanvasContext ctx)
    {
        if (!ctx.Case.TryHold(out var caseContext)) {
            return;
        }

        try {
            CanvasDrawing parent = Parent;

            // Nothing is replaced when the fill is not a MediaBrush or the drawing has no parent.
            if (!(DrawingExtensions.GetFill(this) is MediaBrush) || parent == null) {
                return;
            }

            var drawingList = await ctx.MediaProvider.GetMediaDrawings(recordSet.MediaSourceRecord.AsReadOnlyArrayOf(), false, ctx);
            if (drawingList.Count != 1) {
                drawingList.Clear();
                return;
            }

            MediaDrawing drawing = drawingList[0];
            using var holder = drawing.HoldReference();
            drawingList.Clear();

            PrepareReplacement(drawing);

            parent.Children.ReplaceFirst(this, drawing);
        }
        finally {
            if (caseContext != null) caseContext.Dispose();
        }
    }

    /// <remarks>Assumes both are same type and not attached to any canvas</remarks>
    internal void PrepareReplacement(MediaDrawing newDrawing)
    {
        // copy data media content and other children to the new media Drawing

        Layout.CopyTo(newDrawing.Layout);
        // The parent layout and lock are set on the new drawing before it has a parent, so they
        // take effect when it is bound.
        newDrawing.ParentLayout = ParentLayout;
        newDrawing.IsParentContentLocked = IsParentContentLocked;

        // doNotCopyMedia is true, so the new drawing keeps its own media while taking the
        // children, record set, loaded flag and write time.
        CopyTo(newDrawing, false, true, false, false);
    }

    internal DateTime LastTreatmentWriteTime => _lastTreatmentWriteTime;
    private IMediaContext MediaContext => Media?.MediaContext;
    public IReadOnlyArray<IMediaRecord> MissingMedia => MissingMediaInternal.ReadOnly;
    public IReadOnlyArray<IMediaRecord> ErroredMedia => ErroredMediaInternal.ReadOnly;
    private IndexedList<IMediaRecord> MissingMediaInternal { get; } = new IndexedList<IMediaRecord>();
    private IndexedList<IMediaRecord> ErroredMediaInternal { get; } = new IndexedList<IMediaRecord>();
    /// <summary>
    /// True once any record was added to either the missing or the errored list.
    /// </summary>
    public bool HasFailedMedia => MissingMedia.Count > 0 || ErroredMedia.Count > 0;
    public event EventHandler RecordChanged;

    /// <summary>
    /// Setting a different value rebinds the subscriptions (when a reference is held), then raises
    /// a property change.
    /// </summary>
    public MediaRecordSet RecordSet {
        get => _recordSet;
        private set {
            if (!SetProperty(ref _recordSet, value)) {
                return;
            }

            OnRecordSetChanged();
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// True when the drawing has children, or when its layout is not a FitLayout whose range covers
    /// the full height.
    /// </summary>
    public bool IsTreated => HasChildren || (Layout as FitLayout)?.FitRange.IsFullHeight != true;
    /// <summary>
    /// False while no media is set or the media is not loaded.
    /// </summary>
    public override bool IsValid => (Media?.IsLoaded).GetValueOrDefault() && base.IsValid;

    public bool IsParentContentLocked {
        get => _isParentContentLocked ?? Parent is MediaPane pane && pane.IsContentLocked;
        set {
            if (!SetProperty(ref _isParentContentLocked, value)) {
                return;
            }

            // An explicit value is pushed to a parent MediaPane immediately.
            if (Parent is MediaPane mediaPane) {
                mediaPane.IsContentLocked = value;
            }

            OnPropertyChanged();
        }
    }

    public Layout ParentLayout {
        get {
            return _parentLayout ?? Parent?.Layout;
        }
        set {
            if (!SetProperty(ref _parentLayout, value)) {
                return;
            }

            // A null value leaves the parent's layout unchanged; the getter then reports the
            // parent's layout.
            if (Parent != null && value != null) {
                Parent.Layout = value;
            }

            OnPropertyChanged();
        }
    }
    public new FilledStyle Style => (FilledStyle)base.Style;
}
