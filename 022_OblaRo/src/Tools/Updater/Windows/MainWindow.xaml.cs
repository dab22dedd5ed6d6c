/*
 * Runs one update from the command line and shows its progress. Once the window has loaded, it
 * checks the descriptor path argument, builds an UpdateEngine and runs it on the thread pool.
 * Status messages, versions and the final result reach the screen through bindable properties on
 * the window itself, whose setters raise PropertyChanged for the properties derived from them as
 * well. A clean success closes the window, while an error or a warning leaves it open with
 * HasError set.
 */
using System;
using System.Windows;
using System.Windows.Input;

namespace OblaRo.Tools.Updater.Windows
{
    public partial class MainWindow : Window, System.ComponentModel.INotifyPropertyChanged
    {
        /// <summary>
        /// Backing fields for the bound properties; each setter notifies only when the new value
        /// differs from the stored one, and a null _progress means progress of unknown size.
        /// </summary>
        private string _status;
        private string _oldVersion;
        private string _newVersion;
        private double? _progress;
        private bool _hasError;
        private UpdateMode _updateMode;

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        public MainWindow()
        {
            // The update starts from Loaded rather than from the constructor, so the window is
            // already laid out when work begins.
            this.Loaded += MainWindow_Loaded;

            this.InitializeComponent();
            // Bindings in the XAML resolve against this window's own properties.
            this.DataContext = this;

            this.Status = "Preparing update...";
        }

        private async void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            var commandLine = Environment.GetCommandLineArgs();

            if (commandLine.Length < 2 || string.IsNullOrWhiteSpace(commandLine[1]))
            {
                this.Status = "No update file specified.";
                this.HasError = true;
                return;
            }

            if (!System.IO.File.Exists(commandLine[1]))
            {
                this.Status = "Couldn't find update file.";
                this.HasError = true;
                return;
            }

            var engine = new UpdateEngine();

            // The flag is accepted at any position and in any letter case.
            if (System.Linq.Enumerable.Any(commandLine, a => string.Equals(a, "--allow-unsigned", StringComparison.OrdinalIgnoreCase)))
            {
                engine.RequireSignedInstaller = false;
            }

            // StatusChanged and DescriptorValidated may be invoked from the engine's background
            // task, so they marshal onto the dispatcher before touching any state bound to the UI.
            engine.StatusChanged = message => this.Dispatcher.BeginInvoke(new Action(() => this.Status = message));
            // Copies the validated versions and mode, so the window can show which release
            // replaces which.
            engine.DescriptorValidated = update => this.Dispatcher.BeginInvoke(new Action(() =>
            {
                this.OldVersion = update.OldVersion;
                this.NewVersion = update.NewVersion;
                this.Mode = update.Mode;
            }));

            try
            {
                // Disabling the window blocks its buttons and input for the whole run; the finally
                // block re-enables it on every outcome.
                this.IsEnabled = false;

                // Task.Run keeps the engine's synchronous file, signature and process work off the
                // UI thread; the await resumes on the UI thread, so the properties below are set
                // directly.
                var result = await System.Threading.Tasks.Task.Run(() => engine.Run(commandLine[1]));

                if (!result.Succeeded)
                {
                    this.Status = result.Error;
                    this.HasError = true;
                }
                else if (result.Warning != null)
                {
                    // A warning still sets HasError, so the window stays open and the message can
                    // be read.
                    this.Status = "Update complete. " + result.Warning;
                    this.HasError = true;
                }
                else
                {
                    // Only a clean success closes the updater without user action.
                    this.Close();
                }
            }
            catch (Exception ex)
            {
                this.Status = "An error occurred while installing updates:" + Environment.NewLine + Environment.NewLine + ex.Message;
                this.HasError = true;
            }
            finally
            {
                this.IsEnabled = true;
            }
        }

        /// <summary>
        /// CallerMemberName supplies the caller's name when no argument is given; the setters here
        /// pass nameof explicitly instead.
        /// </summary>
        void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
        }

        private void HandleMinimizeClick(object sender, RoutedEventArgs e)
        {
            this.WindowState = WindowState.Minimized;
        }

        private void HandleMaximizeClick(object sender, RoutedEventArgs e)
        {
            if (this.WindowState == WindowState.Maximized)
            {
                this.WindowState = WindowState.Normal;
            }
            else
            {
                this.WindowState = WindowState.Maximized;
            }
        }

        private void HandleCloseClick(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        /// <summary>
        /// DragMove lets the user move the window by holding the mouse button on whichever element
        /// raises this handler.
        /// </summary>
        private void HandleDrag(object sender, MouseButtonEventArgs e)
        {
            this.DragMove();
        }

        /// <summary>
        /// IsUpgrade and IsDowngrade are computed from Mode, so a change to Mode also notifies
        /// them, which keeps their bindings current.
        /// </summary>
        public UpdateMode Mode
        {
            get => _updateMode;
            set
            {
                if (_updateMode != value)
                {
                    _updateMode = value;
                    OnPropertyChanged(nameof(Mode));
                    OnPropertyChanged(nameof(IsUpgrade));
                    OnPropertyChanged(nameof(IsDowngrade));
                }
            }
        }

        public bool IsUpgrade => this.Mode == UpdateMode.Upgrade;

        public bool IsDowngrade => this.Mode == UpdateMode.Downgrade;

        public string OldVersion
        {
            get => _oldVersion;
            set
            {
                if (_oldVersion != value)
                {
                    _oldVersion = value;
                    OnPropertyChanged(nameof(OldVersion));
                }
            }
        }

        public string NewVersion
        {
            get => _newVersion;
            set
            {
                if (_newVersion != value)
                {
                    _newVersion = value;
                    OnPropertyChanged(nameof(NewVersion));
                }
            }
        }

        public string Status
        {
            get => _status;
            set
            {
                if (_status != value)
                {
                    _status = value;
                    OnPropertyChanged(nameof(Status));
                }
            }
        }

        public double? Progress
        {
            get => _progress;
            set
            {
                if (_progress != value)
                {
                    _progress = value;
                    // DeterminateProgress and IsProgressIndeterminate derive from Progress and are
                    // notified along with it.
                    OnPropertyChanged(nameof(DeterminateProgress));
                    OnPropertyChanged(nameof(IsProgressIndeterminate));
                    OnPropertyChanged(nameof(Progress));
                }
            }
        }

        public bool HasError
        {
            get => _hasError;
            set
            {
                if (_hasError != value)
                {
                    _hasError = value;
                    // IsRunning is the negation of HasError, so both are notified together.
                    OnPropertyChanged(nameof(IsRunning));
                    OnPropertyChanged(nameof(HasError));
                }
            }
        }

        /// <summary>
        /// Maps null to 0 for bindings that need a plain number: null gives 0, and 0.4 gives 0.4.
        /// </summary>
        public double DeterminateProgress => this.Progress ?? 0;

        public bool IsProgressIndeterminate => this.Progress == null;

        public bool IsRunning => !this.HasError;
    }
}
