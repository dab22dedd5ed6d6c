/*
 * Declares a Sqlite expression provider that adds nothing, using SqlExpressionProvider's behavior
 * unchanged.
 */
namespace OblaRo.Data
{
	public class SqliteExpressionProvider : SqlExpressionProvider
	{
	}
}
