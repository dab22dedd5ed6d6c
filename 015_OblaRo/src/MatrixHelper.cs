using System.Globalization;

namespace OblaRo;

public static class MatrixHelper
{
    /// <summary>
    /// Rows separated by semicolons, values by spaces, e.g. "{1 0 0; 0 1 0; 0 0 1}".
    /// </summary>
    public static string AsString(float[][] rows)
        => "{" + string.Join("; ", rows.Select(r => string.Join(" ", r.Select(v => v.ToString(CultureInfo.InvariantCulture))))) + "}";
}
