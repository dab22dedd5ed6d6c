namespace OblaRo.Messaging;

/// <summary>
/// Represents a <see cref="ChangedMessage{T}"/> request.
/// </summary>
/// <typeparam name="T">The type of the payload contained in the message.</typeparam>
public class ChangeRequestedMessage<T> : ChangedMessage<T>
{

    #region Constructor

    /// <summary>
    /// Initializes an instance of the <see cref="ChangeRequestedMessage{T}"/> class with the specified value.
    /// </summary>
    /// <param name="value">The value to include in the message.</param>
    public ChangeRequestedMessage( T value, T previous ) : base( value, previous )
    {
    }

    #endregion

    #region Public Methods

    /// <summary>
    /// Denies the request.
    /// </summary>
    public void Deny()
    {
        // Denial is one-way. No member clears IsDenied, so one receiver's Deny holds for all later
        // readers. Value and PreviousValue are not altered.
        this.IsDenied = true;
    }

    #endregion

    #region Public Properties

    /// <summary>
    /// Gets a value indicating whether the request is denied.
    /// </summary>
    public bool IsDenied { get; private set; }

    #endregion

}
