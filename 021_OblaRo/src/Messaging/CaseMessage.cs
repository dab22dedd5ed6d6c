using OblaRo.Models;

namespace OblaRo.Messaging;

/// <summary>
/// Represents a case message.
/// </summary>
public class CaseMessage : AsyncMessage
{

    #region Constructor

    /// <summary>
    /// Initializes an instance of the <see cref="CaseMessage"/> class with the specified value.
    /// </summary>
    /// <param name="value">The value to include in the message.</param>
    public CaseMessage( CaseProperties value, CancellationToken token = default ) : base( token )
    {
        // The case is stored as given. The derived messages here pass no token, so their base
        // token is always the default.
        this.Case = value;
    }

    #endregion

    /// <summary>
    /// Gets the value of the case.
    /// </summary>
    public CaseProperties Case { get; }
}
