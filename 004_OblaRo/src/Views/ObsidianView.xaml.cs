/*
 * Obsidian dialog that forwards starting and stopping a PDF run and playing a video to the
 * concrete ObsidianViewModel. The two task-returning calls are passed to HandleFaulted with the
 * View log aspect, while StopPdfRun is called directly.
 */
using System.Windows;
using OblaRo.Extensions;
using OblaRo.Logging;
using OblaRo.ViewModels;

namespace OblaRo.Views;

[ServiceRegistration]
public partial class ObsidianView : ObsidianViewBase
{
    public ObsidianView( )
    {
        InitializeComponent( );
    }

    private ObsidianViewModel? Model => ViewModel as ObsidianViewModel;

    /// <summary>
    /// If Model is null, the ?. short-circuits the whole chain, so HandleFaulted is not called
    /// either.
    /// </summary>
    private void HandleBeginPdfRunClick( object sender, RoutedEventArgs e ) => Model?.BeginPdfRun( ).HandleFaulted( LogAspect.View );

    private void HandleStopPdfRunClick( object sender, RoutedEventArgs e ) => Model?.StopPdfRun( );

    private void HandlePlayVideoClick( object sender, RoutedEventArgs e ) => Model?.PlayVideo( ).HandleFaulted( LogAspect.View );
}

public abstract class ObsidianViewBase : DialogViewBase<IObsidianViewModel>
{
    protected ObsidianViewBase( ) { }
}
