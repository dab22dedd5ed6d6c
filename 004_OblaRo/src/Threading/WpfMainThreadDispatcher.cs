/*
 * Wraps the running WPF application's dispatcher, with inline async dispatch left off.
 */
namespace OblaRo.Threading;

using System.Windows;

[ServiceRegistration(CreationPolicy.NonShared, typeof(IMainThreadDispatcher))]
public class WpfMainThreadDispatcher : WpfDispatcher, IMainThreadDispatcher
{
    public WpfMainThreadDispatcher() : base(Application.Current.Dispatcher)
    { }
}
