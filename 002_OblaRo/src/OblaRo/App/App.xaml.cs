/*
 * Reads command-line switches before the WPF components initialize. Startup then proceeds only if
 * multi-instance mode is on or no other copy already holds the named mutex. A later copy signals
 * the named event and shuts itself down. The first copy keeps a background thread waiting on that
 * event, and it brings its main window forward each time the event fires.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using OblaRo.Extensions;

namespace OblaRo.App
{
    public partial class App : WindowsOblaRoApp
    {
        private const string UniqueEventName = "{C42A6BFD-9197-4249-864C-3CFD178B2A21}";
        private const string UniqueMutexName = "{DA210B9E-4A69-47FA-B588-98E93D6C66E7}";

        private EventWaitHandle _eventWaitHandle = null!;
        private Mutex _mutex = null!;

        private bool _allowMultiInstance = false;
        private bool _suppressSysInfo = false;


        /// <summary>
        /// Arguments are parsed first so that the suppress flag set there is ready to copy into
        /// Globals after Globals.Init.
        /// </summary>
        public App()
        {
            Log.Verbose = false;
            CheckArgs();
            InitializeComponent();

            Globals.Init(new SkuInfo(), true);

            Globals.SuppressSystemInfo = _suppressSysInfo;
        }


        protected override void OnStartup(StartupEventArgs e)
        {
            // With multi-instance allowed, no mutex or event is created, so this process neither
            // signals nor listens.
            if (_allowMultiInstance || IsOnlyInstance())
                base.OnStartup(e);
            else
                Shutdown();
        }

        private bool IsOnlyInstance()
        {
            // Passing initiallyOwned true reports through isOnlyInstance whether this call created
            // the mutex; the field keeps it referenced while the app runs.
            _mutex = new Mutex(true, UniqueMutexName, out var isOnlyInstance);
            _eventWaitHandle = new EventWaitHandle(false, EventResetMode.AutoReset, UniqueEventName);

            if (!isOnlyInstance)
            {
                // The event is AutoReset, so each Set wakes the first instance's waiting thread
                // once.
                _eventWaitHandle.Set();
                return false;
            }

            // Activate must run on the UI thread, so the loop goes through Dispatcher;
            // IsBackground lets the process exit while the thread blocks in WaitOne.
            var thread = new Thread(() =>
            {
                while (_eventWaitHandle.WaitOne())
                    Dispatcher.InvokeAsync(() => MainWindow.Activate()).HandleFaulted();
            })
            { IsBackground = true };
            thread.Start();
            return true;
        }


        private void CheckArgs()
        {
            var args = Environment.GetCommandLineArgs();
            // Index 0 is the executable path; unrecognised arguments are ignored.
            for (int i = 1; i < args.Length; i++)
            {
                string arg = args[i];
                // At the last argument this is empty, so a trailing "-g" matches no value and does
                // nothing.
                string nextArg = i + 1 < args.Length ? args[i + 1] : string.Empty;

                // Graphics system
                if (arg == "--graphics" || arg == "-g")
                {
                    if (nextArg == "nvidia")
                    {
                        SetNvidiaGraphics();
                        // Skips the consumed value; any other value after -g stays to be checked
                        // as its own argument.
                        i++;
                    }
                }
                else if (arg == "--multiinstance" || arg == "-m")
                {
                    _allowMultiInstance = true;
                }
                else if (arg == "--no-sysinfo" || arg == "-ns")
                {
                    _suppressSysInfo = true;
                }
            }
        }

        private static void SetNvidiaGraphics()
        {
            try
            {
                // A failed load is swallowed, so startup continues unchanged.
                NativeLibrary.Load("nvapi64.dll");
            }
            catch { }
        }
    }
}
