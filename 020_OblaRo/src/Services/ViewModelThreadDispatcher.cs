/*
 * Singleton view-model dispatcher that wraps its own newly started, named dispatcher thread,
 * passing true to the base constructor.
 */
using OblaRo.ViewModels;
using OblaRo.Threading;

namespace OblaRo.Services
{
   [ServiceRegistration(CreationPolicy.Singleton, typeof(IViewModelThreadDispatcher))]
   public class ViewModelThreadDispatcher : WpfDispatcher, IViewModelThreadDispatcher
   {
      public ViewModelThreadDispatcher() : base(WpfDispatcher.StartDispatcher("OblaRo View-Model Thread"), true) { }
   }
}
