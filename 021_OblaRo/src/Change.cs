namespace OblaRo;

/// <summary>
/// A value and the value it replaced.
/// </summary>
public readonly record struct Change<T>(T Value, T PreviousValue)
{
    /// <summary>
    /// Whether the value differs from the one it replaced.
    /// </summary>
    public bool Changed => !EqualityComparer<T>.Default.Equals(Value, PreviousValue);
}

public static class Change
{
    public static Change<T> Create<T>(T value, T previousValue) => new(value, previousValue);
}
