using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace OblaRo.Data;

/// <summary>Registers the SQLite functions OblaRo's queries rely on.</summary>
public static class SqliteFunctions
{
    /// <summary>
    /// Adds an SQLite <c>regexp(pattern, input)</c> function to <paramref name="connection"/>.
    /// </summary>
    /// <param name="connection">The connection to add the function to.</param>
    /// <remarks>
    /// The match is made with <see cref="Regex.IsMatch(string, string)"/>. <c>null</c> in either
    /// argument reads as an empty string. The function is registered as deterministic.
    /// </remarks>
    public static void Register(SqliteConnection connection)
    {
        // A SQL expression such as "x REGEXP y" calls regexp(y, x), which is why the pattern comes
        // first. Each call goes through the static Regex.IsMatch, which keeps a cache of recently
        // built patterns. Registering it as deterministic allows SQLite to use the function inside
        // indexes and CHECK constraints.
        connection.CreateFunction<string, string, bool>(
            "regexp",
            (string pattern, string input) =>
                Regex.IsMatch(input ?? string.Empty, pattern ?? string.Empty),
            isDeterministic: true);
    }
}
