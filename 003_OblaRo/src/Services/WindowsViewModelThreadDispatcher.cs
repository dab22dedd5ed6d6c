using OblaRo.ViewModels;

namespace OblaRo.Services {
   ///<summary>
   ///A WPF-backed view model thread dispatcher for macOS.
   ///</summary>
   [ServiceRegistration(CreationPolicy.Instance, typeof(IViewModelThreadDispatcher))]
   public class WindowsViewModelThreadDispatcher : Threading.WpfDispatcher, IViewModelThreadDispatcher {
      ///<summary>
      ///Initializes a new <see cref="WindowsViewModelThreadDispatcher"/>.
      ///</summary>
      public WindowsViewModelThreadDispatcher() : base(System.Windows.Application.Current.Dispatcher, false) {}
   }
}
