/*
 * Registers a two-argument scalar SQLite function named REGEXP, which reports whether the second
 * argument matches the first as a .NET regular expression.
 */
using System;
using System.Data.SQLite;
using System.Text.RegularExpressions;

namespace OblaRo.Data
{
    [SQLiteFunction(Name = "REGEXP", Arguments = 2, FuncType = FunctionType.Scalar)]
    public class RegexSqliteFunction : SQLiteFunction
    {
        public override object Invoke(object[] args)
        {
            if (args.Length != 2)
            {
                throw new ArgumentException("Two string arguments must be provided.", nameof(args));
            }

            // The pattern comes first because SQLite evaluates "X REGEXP Y" as regexp(Y, X). Null
            // arguments become empty strings, and an empty pattern matches any input.
            string pattern = (args[0]?.ToString()) ?? string.Empty;
            string input = (args[1]?.ToString()) ?? string.Empty;

            return Regex.IsMatch(input, pattern);
        }
    }
}
