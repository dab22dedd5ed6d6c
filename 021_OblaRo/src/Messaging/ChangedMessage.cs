namespace OblaRo.Messaging;

/// <summary>
/// Represents a value-changed message.
/// </summary>
/// <typeparam name="T">The type of the payload contained in the message.</typeparam>
public class ChangedMessage<T> : Message
{

    #region Constructor

    /// <summary>
    /// Initializes an instance of the <see cref="ChangedMessage{T}"/> class
    /// with the specified value.
    /// </summary>
    /// <param name="value">The value to include in the message.</param>
    /// <param name="previous">The value prior to the change.</param>
    public ChangedMessage( T value, T previous )
    {
        // Both values are stored as given without any comparison, so a message may carry a Value
        // equal to PreviousValue.
        this.Value = value;
        this.PreviousValue = previous;
    }

    #endregion

    #region Public Properties

    /// <summary>
    /// Gets the value of the message.
    /// </summary>
    public T Value { get; }

    /// <summary>
    /// Gets the value prior to any change(s).
    /// </summary>
    public T PreviousValue { get; }

    #endregion

}
