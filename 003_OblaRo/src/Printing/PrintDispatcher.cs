namespace OblaRo.Printing {
   using Threading;

   ///<summary>
   ///Provides methods to dispatch invocations to the print thread.
   ///</summary>
   [ServiceRegistration(CreationPolicy.Instance, typeof(IPrintDispatcher))]
   public class PrintDispatcher : WpfDispatcher, IPrintDispatcher {
      ///<summary>
      ///Initializes a new <see cref="Printing.PrintDispatcher"/> instance.
      ///</summary>
      public PrintDispatcher() : base(System.Windows.Application.Current.Dispatcher, false) { }
   }
}
