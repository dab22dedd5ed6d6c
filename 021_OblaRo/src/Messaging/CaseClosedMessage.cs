using OblaRo.Models;

namespace OblaRo.Messaging;

/// <summary>
/// Represents a <see cref="CaseClosedMessage"/> request.
/// </summary>
public class CaseClosedMessage : CaseMessage
{

    #region Constructor

    /// <summary>
    /// Initializes an instance of the <see cref="CaseClosedMessage"/> class with the specified value.
    /// </summary>
    /// <param name="value">The case to be closed.</param>
    public CaseClosedMessage( CaseProperties value, bool isRefreshing = false ) : base( value )
    {
        // Defaults to false and is fixed at construction, so every receiver sees the same value.
        this.IsRefreshing = isRefreshing;
    }

    #endregion

    /// <summary>
    /// Gets a value indicating whether the closed case is being refreshed.
    /// </summary>
    public bool IsRefreshing { get; }

}
