namespace OblaRo.Printing {
   using System.ComponentModel;
   using Devices;
   using Models;
   using Services;
   using Settings;

   ///<summary>
   ///Implements the printing mechanism required by OblaRo.
   ///</summary>
   [ServiceRegistration(CreationPolicy.Transient, typeof(IMacPrintSession), typeof(IPrintSession))]
   public class MacPrintSession : DisposableObject, IMacPrintSession {
      /// <summary>
      /// Guards against re-entry when updating settings raises PropertyChanged, which calls back
      /// into the update.
      /// </summary>
      private bool _isUpdatingFromTicket;
      ///<summary>
      ///Gets the oblaro context to use.
      ///</summary>
      protected IOblaRoContext OblaRoContext { get; }
      protected INavigationService NavigationService { get; }

      ///<summary>
      ///Gets the collection of printed jobs.
      ///</summary>
      public Collections.IndexedList<IPrintJob> Jobs { get; } = [];

      ///<summary>
      ///Gets the device that's doing the printing.
      ///</summary>
      IPrinter IPrintSession.Printer => Printer;

      ///<summary>
      ///Gets whether the device supports setting properties.
      ///</summary>
      public bool HasProperties { get; } = false;

      ///<summary>
      ///Gets the collection of items printing.
      ///</summary>
      public Collections.IndexedList<IMediaRecord> Records { get; } = [];

      ///<summary>
      ///Gets the printer used for this instance.
      ///</summary>
      public IMacPrinter Printer { get; }

      ///<summary>
      ///Gets the configuration for this instance.
      ///</summary>
      public PrintSettings Settings { get; }

      ///<summary>
      ///Gets the default name for the print job.
      ///</summary>
      public string JobNameDefault { get; }

      ///<summary>
      ///Initializes a new WPF print service.
      ///</summary>
      public MacPrintSession(IMacPrinter printer, PrintSettings settings, string defaultJobName, INavigationService navigationService, IOblaRoContext oblaRoContext) {
         OblaRoContext = oblaRoContext;
         NavigationService = navigationService;
         JobNameDefault = defaultJobName;
         Printer = printer;
         Settings = settings;
         // The handler holds this session alive from the settings object until Dispose
         // unsubscribes it.
         Settings.PropertyChanged += Settings_PropertyChanged;
         // Runs after every property is assigned, because the update may read them.
         UpdateSettingsFromTicket();
      }

      ///<summary>
      ///Brings up the settings for the printer.
      ///</summary>
      public Task EditProperties() {
         UpdateSettingsFromTicket();
         return Task.CompletedTask;
      }

      protected override void Dispose(bool disposing) {
         // The base dispose runs before unsubscribing, so a settings change in between returns
         // early on IsDisposed.
         base.Dispose(disposing);
         if(disposing) {
            Settings.PropertyChanged -= Settings_PropertyChanged;
         }
      }

      private void UpdateSettingsFromTicket() {
         if(IsDisposed) return;
         // The flag is only checked and set under the lock; the update itself runs outside it, so
         // handlers it raises cannot block on the lock.
         using(TimedLocker.Lock(SyncLock, false)) {
            // A nested or concurrent call returns at once and does not wait for the running
            // update.
            if(_isUpdatingFromTicket) return;
            _isUpdatingFromTicket = true;
         }
         try {
         }
         finally {
            // The flag is cleared in finally so a failing update does not block later ones.
            using(TimedLocker.Lock(SyncLock, false)) _isUpdatingFromTicket = false;
         }
      }

      private void Settings_PropertyChanged(object? sender, PropertyChangedEventArgs e) {
         UpdateSettingsFromTicket();
      }
   }
}
