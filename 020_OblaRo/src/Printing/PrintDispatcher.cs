/*
 * Singleton print dispatcher that wraps a dispatcher started on its own dedicated, named thread.
 */
using OblaRo.Threading;

namespace OblaRo.Printing
{
   [ServiceRegistration(CreationPolicy.Singleton, typeof(IPrintDispatcher))]
   public class PrintDispatcher : WpfDispatcher, IPrintDispatcher
   {
      public PrintDispatcher() : base(WpfDispatcher.StartDispatcher("OblaRo Print Thread"), false) { }
   }
}
