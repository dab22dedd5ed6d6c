/*
 * A FormatException type built from just a message, which handlers can catch separately.
 */
namespace OblaRo;

public class FileFormatException : FormatException
{
    public FileFormatException(string message)
        : base(message)
    {
    }
}
