using OblaRo.Models;

namespace OblaRo.Messaging;

/// <summary>
/// Represents a <see cref="CaseCloseRequestedMessage"/> request.
/// </summary>
public class CaseCloseRequestedMessage : CaseMessage
{

    #region Constructor

    /// <summary>
    /// Initializes an instance of the <see cref="CaseCloseRequestedMessage"/> class with the specified value.
    /// </summary>
    /// <param name="value">The case to be closed.</param>
    public CaseCloseRequestedMessage( CaseProperties value, bool isRefreshing = false ) : base( value )
    {
        // Defaults to false and is fixed at construction.
        this.IsRefreshing = isRefreshing;
    }

    #endregion

    #region Public Methods

    /// <summary>
    /// Denies the request.
    /// </summary>
    public void Deny()
    {
        // Denial is one-way. Nothing resets IsDenied, so once any receiver calls this, the flag
        // stays true for every later reader of this message.
        this.IsDenied = true;
    }

    #endregion

    #region Public Properties

    /// <summary>
    /// Gets a value indicating whether the opened case is being refreshed.
    /// </summary>
    public bool IsRefreshing { get; }

    /// <summary>
    /// Gets a value indicating whether the request is denied.
    /// </summary>
    public bool IsDenied { get; private set; }

    #endregion

}
