using OblaRo.Models;

namespace OblaRo.Messaging;

/// <summary>
/// Represents a <see cref="CaseCloseRequestReceivedMessage"/> request.
/// </summary>
public class CaseCloseRequestReceivedMessage : CaseMessage
{

    #region Constructor

    /// <summary>
    /// Initializes an instance of the <see cref="CaseCloseRequestReceivedMessage"/> class with the specified value.
    /// </summary>
    /// <param name="value">The case that has remaining open windows.</param>
    public CaseCloseRequestReceivedMessage( CaseProperties value, bool isRefreshed = false ) : base( value )
    {
    }

    #endregion
}
