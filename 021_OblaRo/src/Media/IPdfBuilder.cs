using OblaRo.Spatial;
using OblaRo.Threading;

namespace OblaRo.Media;

/// <summary>
/// This is a pluggable interface with the intent of being used to create a lightweight PDF
/// generator that can be integrated into the main OblaRo.Application class library, since the
/// user already owns it.
/// </summary>
public interface IPdfBuilder
{
    /// <summary>
    /// pageSize may be null. The second overload builds from editable PDF pages instead of image
    /// files.
    /// </summary>
    void Generate(IEnumerable<string> inputImagePaths, string outputPdfPath, Size? pageSize, IExecutionStatus status);
    void Generate(IReadOnlyList<IEditablePdfPage> pages, string outputPdfPath, IExecutionStatus status);
}
