/*
 * Drives one property of a target object from a list of keyframes. Whenever the base animation
 * reports a new position, the value interpolated at that time is written into the target through
 * the property's SetValue. The before and after events are raised only when that value differs
 * from the current one. Setting Target or editing a keyframe's value re-applies the value at the
 * timeline's current position, so the target reflects the change without waiting for the next
 * position change.
 */
using OblaRo.Extensions;
using OblaRo.Logging;

namespace OblaRo.Drawing.Animation {
    /// <summary>
    /// A <see cref="IPropertyAnimation{TProperty}"/> that animates an object property.
    /// </summary>
    /// <typeparam name="TProperty">The type of property being animated.</typeparam>
    /// <typeparam name="TTarget">The type of target object the property belongs to.</typeparam>
    public class PropertyAnimation<TProperty, TTarget, TValue>(AnimatablePropertyBase<TTarget, TValue> property) 
        : Animation, IPropertyAnimation<TTarget, TValue>
        where TProperty : AnimatablePropertyBase<TTarget, TValue> 
        where TTarget : class
        where TValue : class
    {
        /// <summary>
        /// Only builds a keyframe bound to this animation's Property; nothing is added to
        /// KeyFrames, so the caller must add it.
        /// </summary>
        public AnimatablePropertyKeyFrame<TTarget, TValue> CreateKeyFrame(TValue value, TimeSpan position, EasingFunction? easing = null)
        {
            return new AnimatablePropertyKeyFrame<TTarget, TValue>(Property, value, position) {
                Easing = easing
            };
        }

        public bool TryGetInterpolatedValue(TimeSpan time, out TValue value) {
            return KeyFrames.TryGetInterpolatedValue(time, out value);
        }

        /// <summary>
        /// Replaces the value of the keyframe that IndexOf finds for this position; returns false,
        /// adding nothing, when none is found.
        /// </summary>
        public bool UpdatePreviousKeyFrame(TimeSpan position, TValue value) {

            using (var l = TimedLocker.Lock(KeyFrames.SyncRoot)) {
                var index = KeyFrames.IndexOf(position);
                if (index < 0) {
                    return false;
                }
                KeyFrames[index].Value = value;
            }

            // The lock is released first, then the value is re-applied at the current timeline
            // position so the target picks up the edit now; with no timeline bound, the edit waits
            // for the next position change.
            if(Timeline is { } t) {
                OnPositionChanged(t.Position);
            }

            return true;
        }

        public void AddKeyFrame(TValue value, TimeSpan position, EasingFunction? easing = null) {
            KeyFrames.Add(value, position, easing);
        }

        protected override void OnPositionChanged(TimeSpan positionInScene) {
            UpdateTargetPropertyValue(positionInScene);
        }

        /// <summary>
        /// Used when the target changes and no scene position is supplied; it does nothing until a
        /// timeline is bound.
        /// </summary>
        private void UpdateTargetPropertyValue() {
            if(Timeline is not { } t) {
                return;
            }
            UpdateTargetPropertyValue(t.Position);
        }

        private void UpdateTargetPropertyValue(TimeSpan time) {
            if(Target is not { } target) {
                return;
            }

            // When no interpolated value exists for this time, the target keeps its current value
            // untouched.
            if(!KeyFrames.TryGetInterpolatedValue(time, out var interpolatedValue)) {
                return;
            }

            var newValue = interpolatedValue;
            var previousValue = KeyFrames.Property.GetValue(target);
            // The comparison gates only the events, not the write: with previous "A" and new "A",
            // SetValue still runs but neither event fires.
            var change = !EqualityComparer<TValue>.Default.Equals(previousValue, newValue);
            if(change) {
                BeforePropertyChange?.Invoke(this, new ChangeEventArgs<TValue>(newValue, previousValue));
            }

            KeyFrames.Property.SetValue(target, newValue);

            if(change) {
                AfterPropertyChange?.Invoke(this, new ChangeEventArgs<TValue>(newValue, previousValue));
            }
        }

        public TTarget? Target {
            get => _target;
            set {
                // SetProperty returning false means the same target was assigned again, so
                // re-applying is skipped.
                if(!Notifier.SetProperty(ref _target!, value)) {
                    return;
                }
                UpdateTargetPropertyValue();
            }
        } 
        TTarget? _target = null;

        public AnimatablePropertyBase<TTarget, TValue> Property { get; } = property;

        /// <summary>
        /// Built from the same constructor argument as Property; reads and writes of the target go
        /// through KeyFrames.Property.
        /// </summary>
        public AnimatablePropertyKeyFrameList<AnimatablePropertyKeyFrame<TTarget, TValue>, TTarget, TValue> KeyFrames { get; }
            = KeyFrameList.Create(property);

        KeyFrameList<AnimatablePropertyKeyFrame<TTarget, TValue>, TValue> IPropertyAnimation<TTarget, TValue>.KeyFrames => KeyFrames;

        public event EventHandler<ChangeEventArgs<TValue>>? BeforePropertyChange;
        public event EventHandler<ChangeEventArgs<TValue>>? AfterPropertyChange;
    }

    /// <summary>
    /// Helper class for creating <see cref="PropertyAnimation{TProperty, TTarget, TValue}"/> instances.
    /// </summary>
    public static class PropertyAnimation {
        public static IPropertyAnimation<TTarget, TValue> Create<TTarget, TValue>(AnimatablePropertyBase<TTarget, TValue> property)
            where TTarget: class
            where TValue: class
                => new PropertyAnimation<AnimatablePropertyBase<TTarget, TValue>, TTarget, TValue>(property);
    }
}
