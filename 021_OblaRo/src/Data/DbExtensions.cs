/*
 * Builds a command on a transaction's own connection and enlists it in that transaction.
 */
using System.Data;

namespace OblaRo.Data;

public static class DbExtensions
{
    public static IDbCommand CreateCommand(this IDbTransaction txn)
    {
        var cmd = txn.Connection!.CreateCommand();
        cmd.Transaction = txn;
        return cmd;
    }
}
