/*
 * Write failure that is never retryable. A null message uses the default text, and callers can
 * build a text naming a specific record source through GetDefaultMessage.
 */
using System.Data.Common;

namespace OblaRo.Data;


public class DatabaseWriteException(string? message, DbException innerException) :
    DatabaseException(message ?? GetDefaultMessage(), false, innerException)
{
    public DatabaseWriteException(DbException innerException) : this(null, innerException) { }

    /// <summary>
    /// Without a source, the text does not name a location; with one it names source.Location.
    /// </summary>
    public static string GetDefaultMessage(IRecordSource? source = null)
    {
        if (source is null)
        {
            return "An error occurred while writing to the database." + Str.Nl2 +
                   "Please run 'Tools > Optimize Database' to ensure " +
                   "this has not caused any problems.";
        }

        return $"An error occurred while writing to '{source.Location}' in the database." + Str.Nl2 +
               "Please run 'Tools > Optimize Database' to ensure " +
               "this has not caused any problems.";
    }
}
