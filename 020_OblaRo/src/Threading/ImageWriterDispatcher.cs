namespace OblaRo.Threading;

/// <summary>
/// Dispatches invocations to the thread the image writer renders on.
/// </summary>
[ServiceRegistration(CreationPolicy.Singleton, typeof(IImageWriterDispatcher))]
public class ImageWriterDispatcher : WpfDispatcher, IImageWriterDispatcher
{
	public ImageWriterDispatcher() : base(StartDispatcher("OblaRo Image Writer Thread"), false) { }
}
