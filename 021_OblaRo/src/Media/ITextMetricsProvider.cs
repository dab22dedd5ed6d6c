using OblaRo.Drawing;

namespace OblaRo.Media
{
    /// <summary>
    /// Provides the ability to get text metric information.
    /// </summary>
    public interface ITextMetricsProvider
    {
        /// <summary>
        /// Measures the given text as laid out in the given format.
        /// </summary>
        TextMetrics GetTextMetrics(string text, ITextFormat format);
    }
}
