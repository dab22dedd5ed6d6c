/*
 * Read failure caused by disk or network problems, retryable unless doNotRetry is set; a null
 * message uses the default text.
 */
using System.Data.Common;

namespace OblaRo.Data;


public class DatabaseReadException(
    string? message, DbException innerException, bool doNotRetry = false) :
        DatabaseException(message ?? GetDefaultMessage(), !doNotRetry, innerException)
{
    public DatabaseReadException(DbException innerException, bool doNotRetry = false) :
        this(null, innerException, doNotRetry)
    {
    }

    public static string GetDefaultMessage()
    {
        return "Unable to read from the database due to a disk or network issue.";
    }
}
