namespace OblaRo;

/// <summary>
/// Event data for a value property that changed from <see cref="ChangeEventArgs{T}.PreviousValue"/>
/// to <see cref="ChangeEventArgs{T}.Value"/>.
/// </summary>
public class ValueChangeEventArgs<T> : ChangeEventArgs<T>
{
    public ValueChangeEventArgs(T value, T previousValue, bool cancelable = false)
        : base(value, previousValue, cancelable)
    {
    }
}

public static class ValueChangeEventArgs
{
    public static ValueChangeEventArgs<T> Create<T>(T value, T previousValue, bool cancelable = false) =>
        new(value, previousValue, cancelable);
}
