using System.IO;

namespace OblaRo.Graphics.Media;

/// <summary>
/// Why a media source could not be shown.
/// </summary>
public sealed record MediaFault(MediaDescriptor Descriptor, MediaFaultKind Kind, string Message)
{
    /// <summary>The shared empty fault list.</summary>
    public static IReadOnlyList<MediaFault> None { get; } = Array.Empty<MediaFault>();

    /// <summary>
    /// Classifies a session's failure: a missing file or folder anywhere in the exception chain
    /// is <see cref="MediaFaultKind.Missing"/>, anything else <see cref="MediaFaultKind.LoadFailed"/>.
    /// </summary>
    public static MediaFault FromSessionFault(MediaDescriptor descriptor, Exception? exception)
    {
        var missing = false;
        for (var e = exception; e is not null && !missing; e = e.InnerException)
        {
            missing = e is FileNotFoundException or DirectoryNotFoundException;
            if (e is AggregateException aggregate)
                missing = aggregate.InnerExceptions.Any(i => FromSessionFault(descriptor, i).Kind == MediaFaultKind.Missing);
        }

        var name = System.IO.Path.GetFileName(descriptor.Path);
        return missing
            ? new MediaFault(descriptor, MediaFaultKind.Missing, $"'{name}' could not be found.")
            : new MediaFault(descriptor, MediaFaultKind.LoadFailed, $"'{name}' could not be loaded: {exception?.Message}");
    }
}
