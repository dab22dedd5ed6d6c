using System.Runtime.CompilerServices;

namespace OblaRo.Extensions;

public static class ObjectExtensions
{
    public static bool EqualsAny<T>(this T value, params T[] values) => values.Contains(value);

    /// <summary>The object as a <typeparamref name="T"/>, or null when it is none.</summary>
    public static T? As<T>(this object? o) where T : class => o as T;

    public static bool IsOfAnyType<T>(this object? o) => o is T;

    public static bool IsOfAnyType<T1, T2>(this object? o) => o is T1 or T2;

    public static bool IsOfAnyType<T1, T2, T3>(this object? o) => o is T1 or T2 or T3;

    /// <summary>
    /// A short text naming the object's type and identity, then any details, e.g.
    /// "{Timer#02A4F1C3: 00:00:01, 00:00:05}", for ToString overrides and logs.
    /// </summary>
    public static string ToDiagnostic(this object o, params object?[] details)
    {
        var id = $"{o.GetType().Name}#{RuntimeHelpers.GetHashCode(o):X8}";
        return details.Length == 0
            ? "{" + id + "}"
            : "{" + id + ": " + string.Join(", ", details.Select(d => d?.ToString() ?? "null")) + "}";
    }

    /// <summary>
    /// Locks the object until the result is disposed. An urgent lock gives up with
    /// <see cref="LockTimeoutException"/> rather than wait for good.
    /// </summary>
    public static TimedLocker Lock(this object o, bool isUrgent = false) => TimedLocker.Lock(o, isUrgent);
}
