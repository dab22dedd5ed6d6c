using OblaRo.Models;

namespace OblaRo.Messaging;

/// <summary>
/// Represents a <see cref="CaseOpenedMessage"/> request.
/// </summary>
public class CaseOpenedMessage : CaseMessage
{

    #region Constructor

    /// <summary>
    /// Initializes an instance of the <see cref="CaseOpenedMessage"/> class with the specified value.
    /// </summary>
    /// <param name="value">The case to be opened.</param>
    public CaseOpenedMessage( CaseProperties value ) : base( value )
    {
    }

    #endregion
}
