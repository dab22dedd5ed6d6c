namespace OblaRo.Threading;

/// <summary>
/// Dispatches invocations to the thread the image writer renders on.
/// </summary>
public interface IImageWriterDispatcher : IDispatcher
{
}
