/*
 * Describes the playable animation clip of a 3D model and the record that owns it.
 * ModelTreatmentAttributes stores the animation index, duration and optional clip bounds as plain
 * serialized numbers. It derives from them whether the model is animated and a clamped clip range.
 * ModelTreatment reads those derived values through its Attributes and uses the clip range to
 * build its default name. Each treatment also keeps a shared annotation list that starts with the
 * treatment itself. That list is refreshed when another record's values are applied to this one.
 */
using OblaRo.Collections;
using OblaRo.Data;
using OblaRo.Extensions;
using OblaRo.Media;
using OblaRo.Settings;
using System.Linq;

namespace OblaRo.Models
{
    public partial class ModelTreatmentAttributes : AudiovisualAnnotationAttributes<ModelTreatmentAttributes>
    {
        protected override void FillSerializableFields(IDataFields fields)
        {
            base.FillSerializableFields(fields);

            // Each field is registered with a getter and setter by name, so these four properties
            // are read and written as raw values. ClipRange and the other derived values are not
            // stored.
            fields.ForType<ModelTreatmentAttributes>()
                .Add(nameof(AnimationIndex),
                    r => r.AnimationIndex,
                    (r, v) => r.AnimationIndex = v)
                .Add(nameof(AnimationDurationSeconds),
                    r => r.AnimationDurationSeconds,
                    (r, v) => r.AnimationDurationSeconds = v)
                .Add(nameof(ClipStartSeconds),
                    r => r.ClipStartSeconds,
                    (r, v) => r.ClipStartSeconds = v)
                .Add(nameof(ClipStopSeconds),
                    r => r.ClipStopSeconds,
                    (r, v) => r.ClipStopSeconds = v);
        }

        /// <summary>
        /// Length of the animation in seconds. Zero or less means nothing is playable, whatever
        /// AnimationIndex holds.
        /// </summary>
        public double AnimationDurationSeconds { get; set; }
        /// <summary>
        /// Null means the clip starts at the beginning of the animation.
        /// </summary>
        public double? ClipStartSeconds { get; set; }
        /// <summary>
        /// Null means the clip runs to the end of the animation.
        /// </summary>
        public double? ClipStopSeconds { get; set; }

        /// <summary>
        /// Index of the animation to play within the model, or -1 when none is set.
        /// </summary>
        public int AnimationIndex { get; set; } = -1;

        public TimeSpan AnimationDuration => TimeSpan.FromSeconds(AnimationDurationSeconds);

        /// <summary>
        /// Null unless there is both a non-negative index and a positive duration, so a cleared
        /// clip never yields a playable animation.
        /// </summary>
        /// <summary>Whether the treatment plays an animation of the model.</summary>
        public bool IsAnimated => PlayableAnimationIndex.HasValue;

        /// <summary>
        /// A valid index with zero duration still counts as not animated. For example, index 2 with
        /// duration 0 gives null.
        /// </summary>
        public int? PlayableAnimationIndex => AnimationIndex >= 0 && AnimationDurationSeconds > 0
            ? AnimationIndex
            : null;

        public TimeRange? ClipRange
        {
            get
            {
                if (!IsAnimated)
                    return null;

                var duration = AnimationDuration;
                // Start and stop are clamped into [0, duration]. For a 10 s animation, a start of
                // 12 becomes 10 and a start of -1 becomes 0.
                var begin = TimeSpan.FromSeconds(Math.Clamp(ClipStartSeconds ?? 0, 0, duration.TotalSeconds));
                var end = TimeSpan.FromSeconds(Math.Clamp(ClipStopSeconds ?? duration.TotalSeconds, 0, duration.TotalSeconds));
                // An empty or inverted clip falls back to the whole animation. For a 10 s
                // animation with start 12 and no stop, begin and end are both 10, so the result is
                // 0 to 10 s. Start 2 and stop 5 give 2 to 5 s.
                return end > begin
                    ? new TimeRange(begin, end)
                    : new TimeRange(TimeSpan.Zero, duration);
            }
        }

        public void SetClip(int? index, TimeSpan duration, TimeSpan? start, TimeSpan? stop)
        {
            // A missing index or a non-positive duration clears every clip field, so IsAnimated
            // becomes false.
            if (!index.HasValue || duration <= TimeSpan.Zero)
            {
                AnimationIndex = -1;
                AnimationDurationSeconds = 0;
                ClipStartSeconds = null;
                ClipStopSeconds = null;
                return;
            }

            AnimationIndex = index.Value;
            AnimationDurationSeconds = duration.TotalSeconds;
            // A null or zero start is stored as null, because the lifted comparison with null is
            // false. Both mean "from the beginning".
            ClipStartSeconds = start > TimeSpan.Zero ? start.Value.TotalSeconds : null;
            // A stop at or past the duration is stored as null, meaning "to the end". With
            // duration 8 s, a stop of 8 s is stored as null, and ClipRange still ends at 8 s.
            ClipStopSeconds = stop is { } stopValue && stopValue < duration ? stopValue.TotalSeconds : null;
        }
    }

    public class ModelTreatment : L3MediaWithFile<ModelTreatment, ModelTreatmentAttributes, ModelScene, INoMedia>, IAnnotationRecord
    {
        public ModelTreatment(IDataContext dataContext)
            : base(MediaType.ModelTreatment, dataContext)
        {
            // The list is seeded with this record as its first item. OnChanging relies on that
            // position.
            SharedAnnotations = new RecordList<IAnnotationRecord>();
            SharedAnnotations.SetItems(this);
            // Any change to the shared list re-applies the shared annotation attributes through
            // the extension method.
            SharedAnnotations.ItemsChanging += HandleSharedAnnotationItemsChanging;
        }

        public override bool TryFindExistingMediaPath(out string? absolutePath)
        {
            return this.TryFindExistingMediaPath(out absolutePath, DataContext);
        }

        public override string GetLabel(IMediaLabelSettings? labelSettings = null)
        {
            return this.GetDefaultLabel(labelSettings);
        }

        public override string GetRelativeFolderPath()
        {
            return this.GetDefaultRelativeFolderPath();
        }

        public void SetDefaultFilename()
        {
            if (!string.IsNullOrWhiteSpace(Filename))
                return;

            // Only a blank filename is replaced. An existing one is never overwritten.
            if (this.TryGetDefaultFilename(out string? filename))
                Filename = filename;
        }

        protected override void OnChanging(IRecord? changed)
        {
            base.OnChanging(changed);

            // The source's shared list is copied only when it differs from this one. Its first
            // entry is the source record itself, so that entry is dropped and this record is put
            // in its place.
            if (changed is ModelTreatment source &&
                !source.SharedAnnotations.IsSequenceEquivalent(SharedAnnotations))
            {
                SharedAnnotations.SetItems(source
                    .SharedAnnotations
                    .Skip(1)
                    .Prepend<IAnnotationRecord>(this)
                    .ToReadOnly());
            }
        }

        protected override void OnDatabaseIdChanged()
        {
            base.OnDatabaseIdChanged();
            // A new database id can make a default filename available, so a blank filename is
            // filled in here.
            SetDefaultFilename();
        }

        private void HandleSharedAnnotationItemsChanging(object? sender, CollectionChangeEventArgs<IAnnotationRecord> e)
        {
            this.UpdateSharedAnnotationAttributes();
        }

        IAnnotationAttributes? IMediaRecord<IAnnotationAttributes>.GetAttributes()
        {
            return GetAttributes();
        }

        IAnnotationAttributes? IMediaRecord<IAnnotationAttributes>.Attributes => Attributes;

        public override IMediaSourceRecord? MediaSourceRecord => Parent;
        public IRecordList<IAnnotationRecord> SharedAnnotations { get; }
        public bool HasTreatmentFile => true;
        public bool IsAnimated => Attributes?.IsAnimated ?? false;
        public TimeRange? ClipRange => Attributes?.ClipRange;

        public override bool SetDefaultName()
        {
            // No name is produced without a playable clip.
            if (ClipRange is not TimeRange range)
                return false;

            // Escaped separators give a form such as "00:01:05.50" for 1 minute 5.5 seconds.
            const string Format = "hh\\:mm\\:ss\\.ff";
            var name = $"{range.Begin.ToString(Format)} - {range.End.ToString(Format)}";
            // Returns false when the name is unchanged, so callers can tell whether anything was
            // written.
            if (name == Name)
                return false;

            Name = name;
            return true;
        }
    }
}
