namespace OblaRo.Media.Timelines;

/// <summary>
/// Produces the raw frames of a timeline's pipe sources.
/// </summary>
public interface IPipeSourceProvider
{
    /// <summary>
    /// Writes the frames of the source named <paramref name="sourceKey"/> to
    /// <paramref name="output"/>, returning once all are written.
    /// </summary>
    Task ProduceAsync(string sourceKey, Stream output, CancellationToken cancellationToken);
}
