namespace OblaRo;

/// <summary>
/// An exception whose own message is fit to show the user, so unwrapping stops at it.
/// </summary>
public interface IUserFacingException
{
}
