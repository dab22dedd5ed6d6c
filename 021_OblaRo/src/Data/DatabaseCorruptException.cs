/*
 * Reports a database that cannot be read because it looks corrupt. All constructors pass canRetry
 * false, and a null message falls back to the generic default text.
 */
using System.Data.Common;

namespace OblaRo.Data;


public class DatabaseCorruptException : DatabaseException
{
    public DatabaseCorruptException(DbException innerException) : this(null, innerException) { }

    public DatabaseCorruptException(string? message, DbException innerException) :
        base(message ?? GetDefaultMessage(), false, innerException)
    { }

    public DatabaseCorruptException() : this(GetDefaultMessage()) { }
    public DatabaseCorruptException(string? message) :
        base(message ?? GetDefaultMessage(), false, 0)
    { }


    /// <summary>
    /// With a record source, the message names that source's location; with none it gives the
    /// generic text. Both point the user to the optimize tool.
    /// </summary>
    private static string GetDefaultMessage(IRecordSource? source = null)
    {
        if (source is null)
        {
            return "The database appears to be corrupt and can't be read." + Str.Nl2 +
                   "Please run 'Tools > Optimize Database' to check the database heath.";
        }

        return $"The database appears to be corrupt and some of '{source.Location}'" +
               $" can't be read." + Str.Nl2 +
               "Please run 'Tools > Optimize Database' to check the database heath.";
    }
}
