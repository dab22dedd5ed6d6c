/*
 * Base exception for database failures shown to users, adding whether the operation may be retried
 * and a numeric error code. Subclasses choose the retry flag and either pass an explicit code or
 * let the inner DbException provide one.
 */
using System.Data.Common;
using Microsoft.Data.Sqlite;

namespace OblaRo.Data;


public class DatabaseException : DbException, IUserFacingException
{
    public DatabaseException(string message, bool canRetry, int errorCode) : base(message)
    {
        CanRetry = canRetry;
        ErrorCode = errorCode;
    }

    public DatabaseException(string message, bool canRetry, int errorCode,
        Exception innerException) : base(message, innerException)
    {
        CanRetry = canRetry;
        ErrorCode = errorCode;
    }

    public DatabaseException(string message, bool canRetry, DbException innerException) :
        base(message, innerException)
    {
        CanRetry = canRetry;
        // For SQLite errors the SQLite result code is used instead of the generic
        // DbException.ErrorCode.
        ErrorCode = innerException is SqliteException e ? e.SqliteErrorCode : innerException.ErrorCode;
    }

    
    public override int ErrorCode { get; }
    public bool CanRetry { get; }
}
