namespace OblaRo.Media;

/// <summary>
/// The failures reported for media files that exist but cannot be read: unreadable content
/// (<see cref="InvalidMediaException"/>) or a file that cannot be opened
/// (<see cref="InaccessibleMediaException"/>).
/// </summary>
public static class UnreadableMedia
{
    /// <summary>The file holds no media that can be read.</summary>
    public static InvalidMediaException CreateException(string filePath, Exception innerException)
        => new($"The media file '{filePath}' could not be read.", innerException);

    /// <summary>The file could not be opened for reading.</summary>
    public static InaccessibleMediaException CreateInaccessibleException(string filePath, Exception innerException)
        => new($"The media file '{filePath}' could not be opened.", innerException);

    /// <summary>
    /// Whether <paramref name="exception"/> is, or wraps, an unreadable-media failure; the
    /// messages of every such failure found make up <paramref name="subject"/>, one a line.
    /// </summary>
    public static bool TryDescribe(Exception exception, out string subject)
    {
        var failures = new List<string>();
        Collect(exception, failures);
        subject = string.Join(Str.Nl, failures.Distinct());
        return failures.Count > 0;
    }

    private static void Collect(Exception? exception, List<string> failures)
    {
        switch (exception)
        {
            case InvalidMediaException or InaccessibleMediaException:
                failures.Add(exception.Message);
                break;
            case AggregateException aggregate:
                foreach (var inner in aggregate.InnerExceptions)
                    Collect(inner, failures);
                break;
            case not null:
                Collect(exception.InnerException, failures);
                break;
        }
    }
}
