/*
 * Exception types for case databases: a general case-database error derived from DbException, a
 * version-incompatibility error with a default message, and a corrupt-database error that reuses
 * DatabaseCorruptException's messages and non-retryable behaviour.
 */
using System.Data.Common;

namespace OblaRo.Data;

public class CaseDatabaseVersionIncompatibleException : CaseDatabaseException
{
    /// <summary>
    /// With no arguments, this constructor supplies a fixed user-facing message through the string
    /// constructor.
    /// </summary>
    public CaseDatabaseVersionIncompatibleException() :
        this("This case database is not compatible with " +
             "this version of the application.")
    {
    }

    public CaseDatabaseVersionIncompatibleException(string message) : base(message)
    {
    }
}

public class CaseDatabaseCorruptException : DatabaseCorruptException;

public class CaseDatabaseException : DbException
{
    public CaseDatabaseException(string message) : base(message)
    {
    }

    public CaseDatabaseException(string message, Exception innerException) :
        base(message, innerException)
    {
    }
}
