using OblaRo.Models;

namespace OblaRo.Messaging;

/// <summary>
/// Represents a <see cref="CaseCloseCancelledMessage"/> request.
/// </summary>
public class CaseCloseCancelledMessage : CaseMessage
{

    #region Constructor

    /// <summary>
    /// Initializes an instance of the <see cref="CaseCloseCancelledMessage"/> class with the specified value.
    /// </summary>
    /// <param name="value">The case that has remaining open windows.</param>
    public CaseCloseCancelledMessage( CaseProperties value ) : base( value )
    {
    }

    #endregion
}
