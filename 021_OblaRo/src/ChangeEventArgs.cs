namespace OblaRo;

/// <summary>
/// Event data for a value that changed, or is about to change, from <see cref="PreviousValue"/> to
/// <see cref="Value"/>. A cancelable change can be refused by a handler setting
/// <see cref="IsCancelled"/>.
/// </summary>
public class ChangeEventArgs<T> : EventArgs
{
    public ChangeEventArgs(T value, T previousValue, bool cancelable = false)
    {
        Value = value;
        PreviousValue = previousValue;
        IsCancelable = cancelable;
    }

    public T Value { get; }

    public T PreviousValue { get; }

    public bool IsCancelable { get; }

    /// <summary>
    /// Setting it has no effect when the change is not cancelable.
    /// </summary>
    public bool IsCancelled
    {
        get => _isCancelled;
        set => _isCancelled = value && IsCancelable;
    }

    private bool _isCancelled;
}

/// <summary>
/// Event data for an untyped value that changed from <see cref="PreviousValue"/> to <see cref="Value"/>,
/// such as the item of an item view model.
/// </summary>
public class ChangeEventArgs : EventArgs
{
    public ChangeEventArgs(object? previousValue, object? value)
    {
        PreviousValue = previousValue;
        Value = value;
    }

    public object? PreviousValue { get; }

    public object? Value { get; }

    public static ChangeEventArgs<T> Create<T>(T value, T previousValue, bool cancelable = false) =>
        new(value, previousValue, cancelable);
}
