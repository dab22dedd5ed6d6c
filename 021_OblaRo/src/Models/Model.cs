/*
 * Defines the 3D model record, its scene children and the scene attributes that hold rotation and
 * the chosen animation. An AnimationIndex of -1 means no animation, and an animation is playable
 * only with a non-negative index and a positive duration. SetClips rebuilds the clip list from
 * model info and, unless told to keep the selection, selects the default animation. The selection
 * is persisted as an index and a number of seconds.
 */
using System;
using System.Linq;
using OblaRo.Data;
using OblaRo.Media;

namespace OblaRo.Models
{
    public class Model : L1MediaWithFile<Model, MediaAttributes, ModelScene>, IModelRecord
    {
        public Model(IDataContext dataContext) : base(MediaType.Model, dataContext)
        {
        }
    }

    public class ModelSceneAttributes : MediaAttributes<ModelSceneAttributes>, IAnnotateableAttributes
    {
        public float RotationDegrees { get; set; }

        public int AnimationIndex { get; set; } = -1;
        public double AnimationDurationSeconds { get; set; }
        public TimeSpan AnimationDuration
        {
            // Backed by AnimationDurationSeconds, which is the serialized field; a 90-second
            // duration stores 90.
            get => TimeSpan.FromSeconds(AnimationDurationSeconds);
            set => AnimationDurationSeconds = value.TotalSeconds;
        }
        public System.Collections.Generic.List<ModelAnimationClip> Clips { get; set; } = new System.Collections.Generic.List<ModelAnimationClip>();

        public int? PlayableAnimationIndex =>
            AnimationIndex >= 0 && AnimationDurationSeconds > 0 ? AnimationIndex : (int?)null;

        public void SetClips(ModelInfo info, bool keepSelection = false)
        {
            Clips = new System.Collections.Generic.List<ModelAnimationClip>(
                info.Animations.Select(a => new ModelAnimationClip(a)));
            // With keepSelection the old index and duration stay, even though the clip list has
            // been replaced.
            if (keepSelection)
                return;
            var defaultAnimation = info.DefaultAnimation;
            if (defaultAnimation != null)
            {
                AnimationIndex = defaultAnimation.Index;
                AnimationDuration = defaultAnimation.Duration;
            }
            else
            {
                AnimationIndex = -1;
                AnimationDuration = TimeSpan.Zero;
            }
        }

        /// <summary>
        /// A null index clears the selection and also zeroes the duration, so
        /// PlayableAnimationIndex becomes null.
        /// </summary>
        public void SelectClip(int? index, TimeSpan duration)
        {
            AnimationIndex = index ?? -1;
            AnimationDuration = index.HasValue ? duration : TimeSpan.Zero;
        }

        protected override void FillSerializableFields(IDataFields fields)
        {
            // Base fields are registered first. AnimationDuration is not registered itself,
            // because its seconds field is.
            base.FillSerializableFields(fields);
            fields.ForType<ModelSceneAttributes>()
                .Add(nameof(RotationDegrees), r => r.RotationDegrees, (r, v) => r.RotationDegrees = v)
                .Add(nameof(AnimationIndex), r => r.AnimationIndex, (r, v) => r.AnimationIndex = v)
                .Add(nameof(AnimationDurationSeconds), r => r.AnimationDurationSeconds, (r, v) => r.AnimationDurationSeconds = v)
                .AddListField(nameof(Clips), r => r.Clips);
        }
    }

    public class ModelScene : L2MediaWithFile<ModelScene, ModelSceneAttributes, Model, ModelTreatment>, IAnnotateableRecord, IMediaSourceRecord
    {
        public ModelScene(IDataContext dataContext) : base(MediaType.ModelScene, dataContext)
        {
        }
    }
}
