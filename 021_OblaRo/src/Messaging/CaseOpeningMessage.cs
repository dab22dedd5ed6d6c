using OblaRo.Models;

namespace OblaRo.Messaging;

/// <summary>
/// Represents a <see cref="CaseOpeningMessage"/> request.
/// </summary>
public class CaseOpeningMessage : CaseMessage
{

    #region Constructor

    /// <summary>
    /// Initializes an instance of the <see cref="CaseOpeningMessage"/> class with the specified value.
    /// </summary>
    /// <param name="value">The case to be opened.</param>
    public CaseOpeningMessage( CaseProperties value ) : base( value )
    {
    }

    #endregion
}
