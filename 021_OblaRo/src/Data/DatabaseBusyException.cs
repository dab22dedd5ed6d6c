/*
 * Signals that a database is held by another process. Every constructor turns the doNotRetry flag
 * into the base CanRetry value, so busy errors are retryable by default. The error code defaults
 * to 0 unless one is passed in or taken from an inner DbException.
 */
using System.Data.Common;

namespace OblaRo.Data;


public class DatabaseBusyException : DatabaseException
{
    public DatabaseBusyException(bool doNotRetry = false) :
        base(GetDefaultMessage(), !doNotRetry, 0)
    {
    }

    public DatabaseBusyException(string message, bool doNotRetry = false) :
        base(message, !doNotRetry, 0)
    {
    }

    public DatabaseBusyException(string message, int errorCode, bool doNotRetry = false) :
        base(message, !doNotRetry, errorCode)
    {
    }

    /// <summary>
    /// With a DbException inner error, the base class reads the error code from that exception.
    /// </summary>
    public DatabaseBusyException(DbException innerException, bool doNotRetry = false) :
        base(GetDefaultMessage(), !doNotRetry, innerException)
    {
    }

    public DatabaseBusyException(string message, DbException innerException, bool doNotRetry = false) :
        base(message, !doNotRetry, innerException)
    {
    }

    public DatabaseBusyException(Exception innerException, bool doNotRetry = false) :
        base(GetDefaultMessage(), !doNotRetry, 0, innerException)
    {
    }

    public DatabaseBusyException(
        string message,
        Exception innerException,
        bool doNotRetry = false,
        int errorCode = 0) :
        base(message, !doNotRetry, errorCode, innerException)
    {
    }

    public static string GetDefaultMessage() =>
        "The database is in use by another process.";
}
