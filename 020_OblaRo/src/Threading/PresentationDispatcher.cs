using System.Windows;
using System.Windows.Threading;

namespace OblaRo.Threading;

/// <summary>
/// An <see cref="IDispatcher"/> implementation for the presentation UI thread.
/// </summary>
/// <remarks>
/// When the UI is restricted to a single thread, this uses <c>System.Windows.Application.Current.Dispatcher</c>;
/// otherwise a dedicated dispatcher thread is started.
/// </remarks>
[ServiceRegistration]
public class PresentationDispatcher : WpfDispatcher, IPresentationDispatcher
{
    /// <summary>
    /// In single-threaded mode this reads Application.Current, so it must be constructed after the
    /// WPF application exists.
    /// </summary>
    public PresentationDispatcher()
        : this(Globals.IsUISingleThreadedOnly ?
            System.Windows.Application.Current.Dispatcher : StartDispatcher("OblaRo Presentation Thread"))
    {
    }

    protected PresentationDispatcher(Dispatcher source)
        : base(source, false)
    {
    }
}
