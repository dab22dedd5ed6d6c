using OblaRo.Graphics.Media;

namespace OblaRo.Graphics.Extensions.Media;

public static class MediaDescriptorExtensions
{
    /// <summary>
    /// Whether the descriptor's file is a PDF document, by its extension.
    /// </summary>
    public static bool IsPdf(this MediaDescriptor descriptor) =>
        string.Equals(System.IO.Path.GetExtension(descriptor.Path), ".pdf", StringComparison.OrdinalIgnoreCase);
}
