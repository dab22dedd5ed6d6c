/*
 * Keeps key frames ordered by position and finds which frame is active at a given time, then
 * produces a value by interpolating between that frame and the next one. The constructor sets the
 * list's Sorter to a position comparison. IndexOf finds the frame at or before the time, and
 * TryGetInterpolatedValue passes that frame and its successor to KeyFrame.GetCurrentValue. The
 * last lookup is cached against the read-only snapshot it came from and cleared whenever a batch
 * of collection changes ends, so repeated lookups for nearby times can skip the scan.
 */
using System.Diagnostics.CodeAnalysis;
using CommunityToolkit.Mvvm.ComponentModel;
using OblaRo.Collections;

namespace OblaRo.Drawing.Animation;

public class KeyFrameList<TValue> : KeyFrameList<KeyFrame<TValue>, TValue>
    where TValue : class
{
    public void Add(TValue value, TimeSpan position)
    {
        Add(new KeyFrame<TValue>(value, position));
    }
}

public class KeyFrameList<TKeyFrame, TValue> : IndexedList<TKeyFrame>
    where TKeyFrame : KeyFrame<TValue>
    where TValue : class
{
    /// <summary>
    /// These three fields cache the last search: the found index, the index after it, and the
    /// snapshot it was found in. An index of -1 means there is no cached result.
    /// </summary>
    private int _recentIndexOf;
    private int _recentIndexOfNext;
    private IReadOnlyArray<KeyFrame<TValue>>? _recentIndexOfValues;

    public KeyFrameList()
    {
        _recentIndexOf = -1;
        _recentIndexOfNext = -1;
        Sorter = PositionComparison;
    }

    /// <summary>
    /// Gets the interpolated value from this key frame list.
    /// </summary>
    /// <param name="time">The time at which a value should be determined.</param>
    /// <returns>True if a key frame was loaded, or false if no key frames are available in the list.</returns>
    public virtual bool TryGetInterpolatedValue(TimeSpan time, [NotNullWhen(true)] out TValue? value)
    {
        // The snapshot is read once so the index search and the frame reads below see the same
        // ordering.
        var values = ReadOnly;
        value = null;
        
        var i = IndexOf(time, values);

        // A time before the first frame falls back to GetDefaultValue, and succeeds only when that
        // value is non-null. An empty list always fails.
        if (i == -1)
        {
            if (Count == 0)
                return false;
            value = GetDefaultValue();
            return value != null;
        }

        var current = values[i];

        // At or past the last frame there is nothing to interpolate toward, so the last value
        // holds.
        if (i == values.Count - 1)
        {
            value = current.Value;
            return true;
        }

        var next = values[i + 1];

        // With frames at 0s and 2s and a time of 1s, index 0 is found and GetCurrentValue eases
        // toward the 2s frame with a fraction of 0.5.
        value = current.GetCurrentValue(time, next);
        return true;
    }

    public int IndexOf(TimeSpan time) => IndexOf(time, ReadOnly);

    protected int IndexOf(TimeSpan time, IReadOnlyArray<KeyFrame<TValue>> values)
    {
        // These comparisons are null-safe, so a null first frame does not count as starting after
        // the time.
        if (values.Count is 0 || values[0]?.Position > time)
            return -1;

        // Any time after the last frame maps to the last index.
        if (values[^1]?.Position < time)
            return values.Count - 1;

        var recentIndexOf = _recentIndexOf;
        var recentIndexOfNext = _recentIndexOfNext;

        // The cached index is reused only for the same snapshot instance. The cached frame must
        // start at or before the time, and it must either be the last frame or be followed by a
        // frame that starts strictly after the time.
        if (_recentIndexOfValues == values && recentIndexOf >= 0 && recentIndexOf < values.Count)
        {
            if (values[recentIndexOf].Position <= time)
            {
                if (recentIndexOf == values.Count - 1)
                    return recentIndexOf;

                if (recentIndexOfNext >= 0 && recentIndexOfNext < values.Count && values[recentIndexOfNext].Position > time)
                    return recentIndexOf;
            }
        }

        // On a cache miss the whole list is searched, and the result is stored together with its
        // snapshot.
        var index = IndexOf(time, 0, values.Count - 1, values);
        _recentIndexOf = index;
        _recentIndexOfNext = index + 1;
        _recentIndexOfValues = values;

        return index;
    }

    private int IndexOf(TimeSpan time, int beginIndex, int endIndex, IReadOnlyArray<KeyFrame<TValue>> values)
    {
        if (beginIndex - endIndex <= 3)
        {
            // The scan returns the first index whose frame starts at or before the time and whose
            // following frame starts at or after it. For frames at 0s, 1s and 2s with a time of 1s
            // this gives index 0, and GetCurrentValue then reaches a fraction of 1 toward the 1s
            // frame.
            for (int i = beginIndex; i <= endIndex; i++)
            {
                if (values[i].Position <= time)
                {
                    if (i == values.Count - 1 || values[i + 1].Position >= time)
                        return i;
                }
            }

            return -1;
        }

        var median = (endIndex + beginIndex) / 2;
        var medianTime = values[median]?.Position ?? TimeSpan.MaxValue;

        if (medianTime == time)
            return median;

        return medianTime > time
                ? IndexOf(time, beginIndex, median - 1, values)
                : IndexOf(time, median + 1, endIndex, values);
    }

    /// <summary>
    /// Gets the default value to use if <see cref="TryGetInterpolatedValue"/> fails to find a key frame.
    /// </summary>
    protected virtual TValue? GetDefaultValue() => null;

    protected override void OnEndChanging(ICollectionChanges<TKeyFrame> items)
    {
        base.OnEndChanging(items);
        // Edits can shift indices, so the cached result is dropped after each batch of changes.
        _recentIndexOf = -1;
        _recentIndexOfNext = -1;
    }

    private static int PositionComparison(KeyFrame<TValue>? x, KeyFrame<TValue>? y)
    {
        // A null frame sorts after all others, as if it were positioned at TimeSpan.MaxValue.
        return TimeSpan.Compare(x?.Position ?? TimeSpan.MaxValue, y?.Position ?? TimeSpan.MaxValue);
    }
}

public static class KeyFrameList
{
    /// <summary>
    /// Builds a key frame list bound to the given animatable property.
    /// </summary>
    public static AnimatablePropertyKeyFrameList<AnimatablePropertyKeyFrame<TTarget, TValue>, TTarget, TValue> Create<TTarget, TValue>(AnimatablePropertyBase<TTarget, TValue> property)
        where TTarget : class
        where TValue : class
    {
        return new(property);
    }
}
