using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using CommunityToolkit.Mvvm.ComponentModel;
using OblaRo.Collections;
using OblaRo.Extensions;

namespace OblaRo.Drawing.Animation;

/// <summary>
/// Typed key frame. The base blend holds the earlier value until the eased fraction reaches 1, then
/// switches to the later one; subclasses override InterpolateValue to blend smoothly.
/// </summary>
public class KeyFrame<TValue> : KeyFrame
{
    private TValue _value;

    public KeyFrame(TValue value, TimeSpan? position = null)
    {
        _value = value;
        Position = position ?? TimeSpan.Zero;
    }

    public override bool IsEquivalent(object? other, Tolerance tolerance)
    {
        if (other is not KeyFrame<TValue> otherKf)
            return false;

        if (!Position.IsEquivalent(otherKf.Position))
            return false;

        // A type-specific equivalence check wins when one is available; otherwise plain Equals
        // decides.
        if (Value.TryCheckEquivalence(otherKf.Value, out var valuesEquivalent))
            return valuesEquivalent;

        return Equals(Value, otherKf.Value);
    }

    /// <summary>
    /// Gets a cloned version of this key frame.
    /// </summary>
    public virtual KeyFrame<TValue> Clone()
    {
        // Easing is carried over so the clone blends into this position the same way.
        return new KeyFrame<TValue>(Value, Position) { Easing = Easing };
    }

    /// <summary>
    /// Gets the value of this key frame, interpolated with the next one.
    /// </summary>
    public TValue GetCurrentValue(TimeSpan time, KeyFrame<TValue>? next)
    {
        if (next is null)
            return Value;

        // Avoid dividing by 0 for next such that Position == Position
        if ((next.Position - Position) <= TimeSpan.Zero)
            return next.Value;

        // Example: Position 2s, next at 6s, time 3s gives 1s / 4s = 0.25 before easing.
        var currentOffset = (time - Position).TotalSeconds;
        var nextOffset = (next.Position - Position).TotalSeconds;

        // The later frame's easing shapes the segment leading to it. A null easing falls back to
        // None.
        EasingFunction eF = next.Easing is not null ? next.Easing : OblaRo.Drawing.Animation.Easing.None;

        // The fraction is not clamped, so a time before Position gives a negative value and one
        // past next gives a value above 1.
        float easedPercentage = eF.Invoke((float)(currentOffset / nextOffset));
        Guard.IsNotNanOrInfinity(easedPercentage);

        return InterpolateValue(Value, next.Value, easedPercentage);
    }

    protected virtual TValue InterpolateValue(TValue initial, TValue final, float easedPercentage)
    {
		if (easedPercentage < 1.0f) //It is not appropriate to check <= 1.0f here because this produces nasty results with easings that go beyond the scope of 0 and 1.
            return initial;

        return final;
    }

    public TValue Value
    {
        get => _value;
        set => SetProperty(ref _value, value);
    }
}

public abstract class KeyFrame : ObservableBase
{
    private TimeSpan _position;
    private EasingFunction? _easing;

    /// <summary>
    /// Gets or sets the position of this key frame.
    /// </summary>
    public TimeSpan Position
    {
        get => _position;
        set
        {
            // Near-equal positions are ignored, so tiny drifts raise no change notification.
            if(value.IsEquivalent(_position))
                return;
            SetProperty(ref _position, value);
        }
    }

    /// <summary>
    /// Gets or sets the easing function used for the change in value from the previous <see cref="KeyFrame{TValue}"/> to this one.
    /// </summary>
    public EasingFunction? Easing
    {
        get => _easing;
        set => SetProperty(ref _easing, value);
    }
}
