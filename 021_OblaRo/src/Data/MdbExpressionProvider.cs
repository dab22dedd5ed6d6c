/*
 * Adds nothing to SqlExpressionProvider; MdbDatabase passes an instance of it to its base as the
 * expression provider.
 */
namespace OblaRo.Data;

public class MdbExpressionProvider : SqlExpressionProvider
{
}
