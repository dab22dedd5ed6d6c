using System.Runtime.CompilerServices;

namespace OblaRo;

public static partial class PropertyHelper
{
    public static readonly Tolerance FloatChangeTolerance = Tolerance.Offset(0.0001f);

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static bool Set<T>(ref T field, T newValue)
        => Set(ref field, newValue, out _);

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static bool Set<T>(ref T field, T newValue, out T oldValue)
    {
        // oldValue is set even when nothing changes, so callers can always read it.
        oldValue = field;

        // Change detection is left to IsChanging, so equal values leave the field untouched and
        // return false.
        if (!IsChanging(field, newValue))
            return false;

        field = newValue;
        return true;
    }

    /// <summary>
    /// Whether setting <paramref name="newValue"/> over <paramref name="oldValue"/> is a change.
    /// Floats and doubles within <see cref="FloatChangeTolerance"/> are not; other values are
    /// compared with the default equality comparer.
    /// </summary>
    public static bool IsChanging<T>(this T oldValue, T newValue) => (oldValue, newValue) switch
    {
        (float o, float n) => !o.IsEquivalent(n, FloatChangeTolerance),
        (double o, double n) => !o.IsEquivalent(n, FloatChangeTolerance),
        _ => !EqualityComparer<T>.Default.Equals(oldValue, newValue),
    };
}
