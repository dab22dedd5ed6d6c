/*
 * Shows a WPF loading window that captures its native window handle once the window's source
 * exists and exposes it through Hwnd. Explicit IWpfWindow members forward closing, the dispatcher,
 * position, size, state and resize mode to the inherited Window members, so callers can drive it
 * through the interface alone.
 */
using MvvmCross.Platforms.Wpf.Views;
using OblaRo.Windows.Controls;
using OblaRo.Views;
using System;
using System.Windows;
using System.Windows.Interop;

namespace OblaRo.Controls {
    /// <summary>
    /// Interaction logic for LoadingWindow.xaml
    /// </summary>
    public partial class LoadingWindow : MvxWindow, ILoadingWindow {
        /// <summary>
        /// Initializes a new instance of the LoadingWindow class.
        /// </summary>
        public LoadingWindow() {
            InitializeComponent();
        }

        /// <inheritdoc />
        protected override void OnSourceInitialized(EventArgs e) {
            // The handle only exists once the native source is created, so it is read here; before
            // this point Hwnd returns zero.
            _hwnd = new WindowInteropHelper(this).Handle;
            // The handle is stored before the base raises SourceInitialized, so handlers of that
            // event already see Hwnd set.
            base.OnSourceInitialized(e);
        }

        /// <summary>
        /// Gets the HWND associated with the window.
        /// </summary>
        public nint Hwnd => _hwnd;

        #region IWpfWindow Members

        void IWpfWindow.Close() => base.Close();

        /// <summary>
        /// Exposes the window's own dispatcher so interface callers can marshal work onto its UI
        /// thread.
        /// </summary>
        System.Windows.Threading.Dispatcher IWpfWindow.Dispatcher => base.Dispatcher;

        double IWpfWindow.Left {
            get => base.Left;
            set => base.Left = value;
        }

        double IWpfWindow.Top {
            get => base.Top;
            set => base.Top = value;
        }

        double IWpfWindow.Width {
            get => base.Width;
            set => base.Width = value;
        }

        double IWpfWindow.Height {
            get => base.Height;
            set => base.Height = value;
        }

        WindowState IWpfWindow.WindowState {
            get => base.WindowState;
            set => base.WindowState = value;
        }

        ResizeMode IWpfWindow.ResizeMode {
            get => base.ResizeMode;
            set => base.ResizeMode = value;
        }

        #endregion

        // physical window...
        private nint _hwnd;
    }
}
