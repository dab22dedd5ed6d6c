/*
 * Dispatcher service over the running WPF application's dispatcher, registered as a single
 * instance for IPresentationDispatcher.
 */
using System.Windows;
using System.Windows.Threading;

namespace OblaRo.Threading;

/// <summary>
/// Windows dispatcher to be registered as a presentation-context service.  That means
/// the framework will create a separate instance per presentation (ie. MainView).
/// </summary>
[ServiceRegistration(CreationPolicy.SingleInstance, new[] { typeof(IPresentationDispatcher) })]
public class PresentationDispatcher : WpfDispatcher, IPresentationDispatcher
{
	// Reads Application.Current, so it must be resolved after the WPF application exists.
	public PresentationDispatcher()
	  : this(System.Windows.Application.Current.Dispatcher)
	{
	}

	protected PresentationDispatcher(Dispatcher source)
	  : base(source, false)
	{
	}
}
