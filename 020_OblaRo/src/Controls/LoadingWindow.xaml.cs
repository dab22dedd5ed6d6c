namespace OblaRo.Controls;
using MvvmCross.Platforms.Wpf.Views;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Shell;
using OblaRo.Extensions;
using OblaRo.Devices;
using OblaRo.Spatial;
using OblaRo.Windows.Controls;

/// <summary>
/// Interaction logic for LoadingWindow.xaml
/// </summary>
public partial class LoadingWindow : MvxWindow, ILoadingWindow
{
    nint _hwnd;

    public LoadingWindow()
    {
        // On windows the window needs to be transparent so that it looks like
        // a floating window
        if (Globals.Platform.Runtime.IsMicrosoftWpf)
        {
            WindowChrome windowChrome = new WindowChrome { CaptionHeight = 0 };
            WindowChrome.SetWindowChrome(this, windowChrome);
        }

        InitializeComponent();

        // Position the window off of the desktop so that on Mac we don't notice.
        Left = -10000;
        Top = -10000;
    }

    protected override void OnSourceInitialized(EventArgs e)
    {
        // The handle exists only once the source is initialized; before that, Hwnd returns zero.
        _hwnd = new WindowInteropHelper(this).Handle;

        base.OnSourceInitialized(e);
    }

    private void MvxWindow_Loaded(object sender, RoutedEventArgs e)
    {
    }

    protected override void OnContentRendered(EventArgs e)
    {
        base.OnContentRendered(e);

        try
        {
            // On Windows, set the initial window position to the center
            var displays = WindowsDisplay.AllDisplays;
            // If no display is marked primary, the first one is used; with no displays at all, the
            // window stays where it is.
            var primaryDisplay = displays.FirstOrDefault(d => d.IsPrimary) ?? displays.FirstOrDefault();

            if (primaryDisplay is null)
                return;

            var displayLocation = primaryDisplay.WorkingArea.Center;
            var windowSize = new SizeI((int)Width, (int)Height);
            // Width and Height are truncated to ints; a 400x300 window on a working area centred
            // at (960,520) goes to (760,370).
            var windowLocation = new PointI(displayLocation.X - windowSize.Width / 2, displayLocation.Y - windowSize.Height / 2);
            var windowBounds = new ExtentI(windowLocation, windowSize);

            if (!windowBounds.IsEmpty)
                this.MoveWindow(windowBounds);
        }
        catch (Exception ex)
        {
            Log.Warning("Error occurred while setting initial window position.", details: ex.ToString());
        }
    }

    public nint Hwnd => _hwnd;

    void IWpfWindow.Close()
    {
        this.Close();
    }
}
