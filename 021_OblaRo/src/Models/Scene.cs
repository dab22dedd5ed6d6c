/*
 * Defines scene records that sit under a script and point at one attached media record, the
 * attribute type they carry, and extension helpers that group, default, parent and sort scenes.
 * Setting Attachment copies the attachment's database id and media type into SourceId and
 * SourceType and moves the associated-record binding from the old attachment to the new one.
 * TimeRange, Duration and HoldAfterEnd are all derived from whatever that attachment is, falling
 * back to the scene's own wait time. The sorting helpers build a chain of comparisons in which
 * each later key only breaks ties left by earlier ones, ending with display order. Segment
 * attributes with a rotation angle are also serialized here.
 */
using OblaRo.Collections;
using OblaRo.Data;
using OblaRo.Media;
using OblaRo.Settings;
using OblaRo.Extensions;
using System.Linq;
using OblaRo.Logging;

namespace OblaRo.Models
{
    /// <summary>
    /// Closed form of the self-referencing generic, used as TAttr by both scene classes below.
    /// </summary>
    public class SceneAttributes : SceneAttributes<SceneAttributes>
    { }

    /// <summary>
    /// TSelf lets the inherited copy and clone methods work on the concrete attribute type; the
    /// explicit interface members adapt them to ISceneAttributes.
    /// </summary>
    public abstract class SceneAttributes<TSelf> : MediaAttributes<TSelf>, ISceneAttributes
      where TSelf : SceneAttributes<TSelf>, new()
    {
        /// <summary>
        /// Read by GetAutoAdvanceGroup to extend a run of scenes and by HoldAfterEnd to decide
        /// whether the wait time is held.
        /// </summary>
        public bool IsAutoAdvance { get; set; }

        protected SceneAttributes() { }

        void ICanCopyTo<ISceneAttributes>.CopyTo(ISceneAttributes destination, bool deepCopy)
        {
            // A destination of a different concrete attribute type is skipped without error, so
            // nothing is copied to it.
            if (destination is TSelf dest)
                CopyTo(dest, deepCopy);
        }

        ISceneAttributes ICanClone<ISceneAttributes>.Clone(bool deepCopy)
        {
            return Clone(deepCopy)!;
        }

        protected override void FillSerializableFields(IDataFields fields)
        {
            base.FillSerializableFields(fields);

            // Registered under the generic base type, after the base fields, so every derived
            // attribute type serializes IsAutoAdvance.
            fields.ForType<SceneAttributes<TSelf>>()
                .Add(nameof(IsAutoAdvance), r => r.IsAutoAdvance, (r, v) => r.IsAutoAdvance = v);
        }
    }


    /// <summary>
    /// Database Version 2
    /// </summary>
    public class MediaScene : SceneBase<MediaScene, SceneAttributes, MediaScript>
    {
        public MediaScene(IDataContext dataContext)
            :base(MediaType.MediaScene, dataContext)
        { }
    }

    /// <summary>
    /// Database Version 6
    /// </summary>
    public class DesignationScene : SceneBase<DesignationScene, SceneAttributes, DesignationScript>
    {
        public DesignationScene(IDataContext dataContext)
            : base(MediaType.DesignationScene, dataContext)
        {
            // Designation scenes start with auto-advance on; the MediaScene constructor sets no
            // attributes, leaving that to SetDefaults.
            Attributes = new SceneAttributes { IsAutoAdvance = true };
        }
    }


    /// <summary>
    /// TParent must be a level-one media whose children are TSelf and also a script record, which
    /// lets ISceneRecord.Parent return Parent directly.
    /// </summary>
    public abstract class SceneBase<TSelf, TAttr, TParent> : L2Media<TSelf, TAttr, TParent, INoMedia>, ISceneRecord
      where TSelf : SceneBase<TSelf, TAttr, TParent>
      where TAttr : SceneAttributes<TAttr>, new()
      where TParent : class, IL1Media<TParent, TSelf>, IScriptRecord
    {
        /// <summary>
        /// Marked non-null with default!, but it stays null until Attachment is first set, which is
        /// why GetLabel and other readers test it for null.
        /// </summary>
        protected IMediaRecord _attachment = default!;

        protected SceneBase(MediaType mediaType, IDataContext dataContext)
          : base(mediaType, dataContext)
        { }

        /// <summary>
        /// Produces the barcode followed by the attachment's own label in parentheses, using
        /// default tree settings when none are given. Because IsAttachmentRequired is true, a
        /// missing attachment gives e.g. barcode B1 and id 42 as "B1 (Missing media: 42)".
        /// </summary>
        public override string GetLabel(IMediaLabelSettings? labelSettings = null)
        {
            labelSettings ??= new MediaTreeSettings();

            var attachment = Attachment;

            if (IsAttachmentRequired && attachment == null)
            {
                var s = $"Missing media: {AttachmentDatabaseId}";
                return Barcode + " (" + s + ")";
            }

            return Barcode + " (" + attachment?.GetLabel(labelSettings) + ")";
        }

        ISceneAttributes IMediaRecord<ISceneAttributes>.GetAttributes()
        {
            return GetAttributes();
        }

        public override void CopyTo(TSelf destination, bool doNotCopyPrimaryKey, bool deepCopy)
        {
            base.CopyTo(destination, doNotCopyPrimaryKey, deepCopy);
            // The attachment is shared by reference, and assigning it through the setter rebinds
            // it on the destination.
            destination.Attachment = Attachment;
        }

        public virtual bool OwnsAttachmentType(MediaType attachmentType)
        {
            // By default only placeholder attachments count as owned; subclasses can override this
            // to widen the set.
            return attachmentType == MediaType.PlaceHolder;
        }

        protected override void OnChanging(IRecord? changed)
        {
            base.OnChanging(changed);

            // When another scene of the same generic type is applied, its attachment is adopted
            // only if non-null and not equivalent, so the setter's unbind and bind run only on a
            // real change.
            if (changed is SceneBase<TSelf, TAttr, TParent> scene
                && scene.Attachment != null
                && !scene.Attachment.IsEquivalent(Attachment))
            {
                Attachment = scene.Attachment;
            }
        }

        /// <summary>
        /// Finds the time range for this scene in context of the attached media.
        /// </summary>
        /// <returns>True if the attachment was <see cref="IMediaRecord"/> that makes effective ranges for its attachments.</returns>
        protected bool TryFindMediaTimeRange(out TimeRange range)
        {
            var attachment = Attachment;

            // Special case for the reel model.
            if (attachment is IL1Media media)
                attachment = media.Children.OfType<IMediaRecord>().FirstOrDefault();

            // Cases are tried in order and the first match wins; a reel was already replaced by
            // its first media child, so its duration comes from that child.
            if (attachment is IHasDuration hasDuration)
            {
                range = hasDuration.TimeRange;
                return true;
            }

            // Special case for animation models.
            if (attachment is ModelScene scene
                && scene.Attributes is { PlayableAnimationIndex: not null } attr)
            {
                // An animation's range starts at zero and spans the animation's full duration.
                range = new TimeRange(TimeSpan.Zero, attr.AnimationDuration);
                return true;
            }

            // Special case for move to treatment in a model.
            if (attachment is ModelTreatment treatment
                && treatment.ClipRange is { } clipRange)
            {
                range = clipRange;
                return true;
            }

            // Takes the first shared Clip's range, not the longest; Duration handles the longest
            // clip separately.
            if (Attachment is IAnnotationRecord annotationSource && annotationSource.HasSharedClips())
            {
                var r = annotationSource.SharedAnnotations.OfType<Clip>().FirstOrDefault()?.TimeRange;
                if (r != null)
                {
                    range = (TimeRange)r;
                    return true;
                }
            }

            // No range found; FindTimeRange then falls back to zero through WaitTime.
            range = default;
            return false;
        }

        /// <summary>
        /// Placeholder sources are coerced to a zero wait time, whatever value is requested.
        /// </summary>
        protected override TimeSpan CoerceWaitTime(TimeSpan value)
        {
            // Don't allow custom wait times on sync targets.
            return SourceType == MediaType.PlaceHolder
                ? TimeSpan.Zero
                : value;
        }

        /// <summary>
        /// For example, a scene whose attachment offers no range and whose WaitTime is 5 seconds
        /// yields the range 0 to 5 seconds.
        /// </summary>
        protected TimeRange FindTimeRange()
        {
            if (!TryFindMediaTimeRange(out var clipRange))
                return new TimeRange(TimeSpan.Zero, WaitTime);

            return clipRange;
        }

        public TimeRange TimeRange => FindTimeRange();
        public TimeSpan Duration
        {
            get
            {
                // The longest shared clip takes priority; it exists only when the attachment
                // shares more than one annotation.
                if (FindLongestSharedClipDuration() is { } sr)
                    return sr;

                return TimeRange.Duration;
            }
        }

        /// <summary>
        /// Gets the duration of the longest <see cref="Clip"/> shared by the
        /// attached <see cref="IAnnotationRecord"/>.
        /// </summary>
        private TimeSpan? FindLongestSharedClipDuration()
        {
            // With zero or one shared annotation this returns null, so Duration falls back to
            // TimeRange.
            if (Attachment is not IAnnotationRecord { SharedAnnotations.Count: > 1 } annotationSource)
                return null;

            TimeSpan? length = null;
            var adjustedLengthOfLongest = TimeSpan.Zero;

            foreach (var annotationRecord in annotationSource.SharedAnnotations)
            {
                if (annotationRecord is not Clip clip)
                    continue;

                var range = clip.TimeRange;
                var l = range.Duration;
                // A missing or non-positive playback rate is treated as 1, keeping the division
                // below positive and finite.
                var rate = clip.Attributes?.PlaybackRate is {} playbackRate && playbackRate > 0
                    ? playbackRate
                    : 1f;
                // Clips are ranked by playback time: a 10 s clip at rate 2 counts as 5 s and loses
                // to an 8 s clip at rate 1.
                var adjustedLength = TimeSpan.FromTicks((long)((double)l.Ticks / rate));

                if (length == null || adjustedLength > adjustedLengthOfLongest)
                {
                    // The winner is picked by adjusted length, but its unscaled duration is what
                    // gets returned.
                    length = l;
                    adjustedLengthOfLongest = adjustedLength;
                }
            }

            return length;
        }

        /// <summary>
        /// How much time to hold on an existing, non-idle attachment after the timeline re-enters the scene.
        /// This value will be zero unless the scene has a positive wait time,
        /// the <see cref="SceneAttributes{TSelf}.IsAutoAdvance"/> is true, and
        /// can find an available time range for the attachment.
        /// </summary>
        public TimeSpan HoldAfterEnd
        {
            get
            {
                // All three conditions must hold; otherwise no hold is applied.
                if (Attributes is { IsAutoAdvance: true } && WaitTime > TimeSpan.Zero
                  && TryFindMediaTimeRange(out _))
                    return WaitTime;
                return TimeSpan.Zero;
            }
        }

        public override IMediaSourceRecord? MediaSourceRecord => Attachment?.MediaSourceRecord;

        /// <summary>
        /// Uses SourceType, the media type the Attachment setter recorded.
        /// </summary>
        public bool OwnsAttachment => OwnsAttachmentType(SourceType);
        public bool IsAttachmentRequired => true;

        #region ISceneRecord / IMediaRecord<ISceneAttributes>

        IScriptRecord ISceneRecord.Parent => Parent;
        ISceneAttributes IMediaRecord<ISceneAttributes>.Attributes => Attributes!;

        #endregion

        public IMediaRecord Attachment
        {
            get => _attachment;
            set
            {
                Guard.IsNotNull(value, nameof(value));

                // SetProperty returns false when the value is unchanged, so no rebinding or field
                // updates happen; otherwise the old attachment is unbound before the new one's
                // fields are written and bound.
                if (!Notifier.SetProperty(ref _attachment, value, out var oldValue))
                    return;

                if (oldValue != null)
                    UnbindAssociatedRecord(oldValue);

                SourceId = value != null ? value.DatabaseId.ToString() : null;
            
                SourceType = value != null ? value.MediaType : 0;

                if (value != null)
                    BindAssociatedRecord(value);

                // Raises a further change notification once SourceId, SourceType and the binding
                // are updated.
                OnPropertyChanged();
            }
        }
    }


    public static class SceneRecordExtensions
    {
        /// <summary>
        /// Loads the parent's children and returns the run starting at this scene and ending at the
        /// first scene, inclusive, whose IsAutoAdvance is not true, or at the last scene. Flags [T,
        /// T, F, T] from index 0 give indices 0 to 2; from index 2 just [2]. A scene not found
        /// among the children returns alone.
        /// </summary>
        public static async Task<List<ISceneRecord>> GetAutoAdvanceGroup(this ISceneRecord scene
          , IRepositoryReadContext repo)
        {
            var scenes = (await ((IL1Media)scene.Parent).GetChildren(repo)).OfType<ISceneRecord>().ToReadOnly();
            var i = scenes.IndexOfEquivalent(scene); // Just in case.
            if (i < 0)
                return [scene];

            var iLast = scenes.Count - 1;
            for (var j = i; j < scenes.Count; j++)
            {
                // Null attributes count as not auto-advancing and close the group.
                if (scenes[j].Attributes?.IsAutoAdvance != true)
                {
                    iLast = j;
                    break;
                }
            }

            var n = iLast - i + 1;

            return scenes.Skip(i).Take(n).ToList();
        }

        /// <summary>
        /// Null settings leave the scene unchanged. Media scenes take both defaults from settings
        /// but get zero wait for audiovisual sources; timeline scenes get fixed values; any other
        /// scene type is left as is.
        /// </summary>
        public static void SetDefaults(this ISceneRecord s, IAppSettings settings)
        {
            if (settings == null)
                return;

            switch (s)
            {
                case MediaScene ms:
                    ms.GetAttributes().IsAutoAdvance = settings.MediaBar.MediaScriptAutoAdvanceDefault;
                    ms.WaitSeconds = ms.SourceType.IsAudiovisualType()
                      ? 0 : settings.MediaBar.MediaScriptWaitTimeDefault.TotalSeconds;
                    break;

                case TimelineScene ts:
                    ts.GetAttributes().IsAutoAdvance = false;
                    ts.WaitSeconds = 8;
                    break;
            }
        }

        public static List<T> FindAttachments<T>(this IReadOnlyList<ISceneRecord> s)
          where T : class, IMediaRecord
        {
            // Scenes whose attachment is not a T are dropped; the rest keep their order.
            return s.Select(c => c.Attachment as T).WhereNotNull().ToList();
        }

        /// <summary>
        /// A parent of a non-matching script type is ignored and the scene's parent is left
        /// unchanged.
        /// </summary>
        public static void SetParent(this ISceneRecord s, IScriptRecord parent)
        {
            switch (s)
            {
                case DesignationScene od when parent is DesignationScript odp:
                    od.Parent = odp;
                    break;

                case MediaScene md when parent is MediaScript mdp:
                    md.Parent = mdp;
                    break;

                case TimelineScene ts when parent is TimelineScript tsp:
                    ts.Parent = tsp;
                    break;
            }
        }

        public static IEnumerable<TSceneRecord> OrderBy<TSceneRecord>(
            this IEnumerable<TSceneRecord> scenes
          , bool byDeposition, bool byHighlighter, bool byPageLine
          )
        where TSceneRecord : ISceneRecord
        {
            // LINQ OrderBy is stable, so scenes that compare equal keep their input order.
            var comp = GetDesignationSceneComparison(byDeposition, byHighlighter, byPageLine);
            return scenes.OrderBy(s => (ISceneRecord)s, comp);
        }

        public static IEnumerable<TSceneRecord> OrderBy<TSceneRecord>(this IEnumerable<TSceneRecord> scenes
          , IReadOnlyList<Deposition> sortedDepos
          , bool byHighlighter, bool byPageLine)
          where TSceneRecord : ISceneRecord
        {
            // Sorts without the deposition key, then groups scenes by the caller's deposition
            // order; within each group the comparer order is kept.
            var comp = GetDesignationSceneComparison(false, byHighlighter, byPageLine);
            var list = scenes.OrderBy(s => (ISceneRecord)s, comp).ToList();
            var newOrder = new List<TSceneRecord>();


            foreach (var dep in sortedDepos)
            {
                var depositionScenes = list.Where(s => s.Attachment is Designation d
                                          && d.Parent.Parent?.IsEquivalent(dep) == true)
                              .ToArray();
                newOrder.AddRange(depositionScenes);
                // Removing matched scenes keeps them from being appended again; whatever is left
                // after all depositions goes last.
                list.RemoveEach(depositionScenes, false);
            }
            newOrder.AddRange(list);

            return newOrder;
        }

        private static DelegatedComparer<ISceneRecord> GetDesignationSceneComparison(
            bool orderDeposition, bool orderHighlighter, bool orderPageLine)
        {
            // Each later key is consulted only when all earlier ones tie; display order is the
            // final tiebreaker.
            return new DelegatedComparer<ISceneRecord>((x, y) =>
            {
                var c = 0;
                if (orderDeposition)
                    c = DesignationScene_ByDeposition(x, y);
                if (c == 0 && orderHighlighter)
                    c = DesignationScene_ByHighlighter(x, y);
                if (c == 0 && orderPageLine)
                    c = DesignationScene_ByPageLine(x, y);
                if (c == 0)
                    c = Scene_ByDisplayOrder(x, y);
                return c;
            });
        }

        /// <summary>
        /// Compares deponent name (ordinal, ignoring case), then transcript date, then deposition
        /// Id. At each key a null sorts before a value; scenes without designations tie at 0. For
        /// example, "adams" sorts before "Baker".
        /// </summary>
        private static int DesignationScene_ByDeposition(ISceneRecord x, ISceneRecord y)
        {
            var dx = ((x?.Attachment as Designation)?.Parent)?.Parent;
            var dy = ((y?.Attachment as Designation)?.Parent)?.Parent;

            // Order by deponent
            var dtx = dx?.Transcript?.Date;
            var dty = dy?.Transcript?.Date;
            string? a1 = dx?.Transcript?.Deponent;
            string? a2 = dy?.Transcript?.Deponent;
            if (a1 != null || a2 != null)
            {
                if (a1 == null)
                    return -1;
                if (a2 == null)
                    return 1;
                var i = string.Compare(a1, a2, StringComparison.OrdinalIgnoreCase);
                if (i != 0)
                    return i;
            }

            // Order by transcript date
            if (dtx != null || dty != null)
            {
                if (dtx == null)
                    return -1;
                if (dty == null)
                    return 1;
                var i = DateTime.Compare((DateTime)dtx, (DateTime)dty);
                if (i != 0)
                    return i;
            }

            // Order by deposition ID (which might be a timestamp)
            a1 = dx?.Id;
            a2 = dy?.Id;
            if (a1 == null && a2 == null)
                return 0;
            if (a1 == null)
                return -1;
            if (a2 == null)
                return 1;

            // IdComparer decides the final order of the two non-null Ids.
            return IdComparer.Default.Compare(a1, a2);
        }

        private static int DesignationScene_ByHighlighter(ISceneRecord? x, ISceneRecord? y)
        {
            // Scenes without a designation limit get int.MaxValue and sort after all that have
            // one.
            var a = ((x?.Attachment as Designation)?.Limit)?.HighlighterId ?? int.MaxValue;
            var b = ((y?.Attachment as Designation)?.Limit)?.HighlighterId ?? int.MaxValue;
            return Comparer<int>.Default.Compare(a, b);
        }

        private static int DesignationScene_ByPageLine(ISceneRecord x, ISceneRecord y)
        {
            var a = ((x?.Attachment as Designation)?.Limit)?.FirstPgLn ?? int.MaxValue;
            var b = ((y?.Attachment as Designation)?.Limit)?.FirstPgLn ?? int.MaxValue;
            // First page-line decides; on a tie the last page-line breaks it, with missing values
            // again sorting last.
            var i = Comparer<int>.Default.Compare(a, b);
            if (i == 0)
            {
                a = ((x?.Attachment as Designation)?.Limit)?.LastPgLn ?? int.MaxValue;
                b = ((y?.Attachment as Designation)?.Limit)?.LastPgLn ?? int.MaxValue;
                i = Comparer<int>.Default.Compare(a, b);
            }
            return i;
        }

        private static int Scene_ByDisplayOrder(ISceneRecord? x, ISceneRecord? y)
        {
            // Comparer<int?> places a null display order before any value.
            return Comparer<int?>.Default.Compare(x?.DisplayOrder, y?.DisplayOrder);
        }
    }

    /// <summary>
    /// Database Version 1
    /// </summary>
    public class SegmentAttributes : MediaAttributes<SegmentAttributes>, IAnnotateableAttributes
    {
        /// <summary>
        /// Persisted through FillSerializableFields below, after the base media attributes.
        /// </summary>
        public float RotationDegrees { get; set; }

        protected override void FillSerializableFields(IDataFields fields)
        {
            base.FillSerializableFields(fields);

            fields.ForType<SegmentAttributes>()
                .Add(nameof(RotationDegrees), r => r.RotationDegrees, (r, v) => r.RotationDegrees = v);
        }
    }
}
