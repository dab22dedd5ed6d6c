namespace OblaRo;

/// <summary>
/// Boxes structures as <see cref="IBoxed{T}"/>, e.g. for a list of enum values to choose from.
/// </summary>
public static class Boxed
{
    /// <summary>
    /// Boxes the value; two boxes of equal values are equal.
    /// </summary>
    public static IBoxed<T> Box<T>(this T value)
        where T : struct
        => new BoxedValue<T>(value);

    private sealed record BoxedValue<T>(T Value) : IBoxed<T>
        where T : struct;
}
