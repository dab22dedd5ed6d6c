using System;
using System.Diagnostics;
using System.IO;
using System.Text.Json;

using OblaRo.IO;
using OblaRo.Logging;
using OblaRo.Models;
using OblaRo.Properties;
using OblaRo.ViewModels;

namespace OblaRo.Services;

[ServiceRegistration( CreationPolicy.Singleton, typeof( IUpdatesService ) )]
public class MacUpdatesService : UpdatesService
{
    #region Constants

    /// <summary>
    /// The Apple Team ID the updater requires on any replacement bundle.
    /// </summary>
    private const string ExpectedTeamId = "YOUR_TEAM_ID";

    #endregion

    #region Constructors

    public MacUpdatesService(
        Func<IAppUpdateConfirmViewModel> confirmModel,
        Lazy<IOblaRoContext> oblaRoContext )
        : base( confirmModel, oblaRoContext ) {}

    #endregion

    #region Overrides

    protected override string GetDownloadUri( string filename )
    {
        return Path.Combine( Web.WebServiceAddress.Rebase( Resources.App_UpdatesRoot ), "mac", filename );
    }

    /// <summary>
    /// Extract the downloaded zip into the folder that holds it.
    /// <c>ditto</c> is used to preserve the bundle's signature and symlinks,
    /// which a stock archive extractor can mangle.
    /// </summary>
    protected override string OnDownloadComplete( string appUpdatePath )
    {
        // Non-zip downloads go to the base handling unchanged.
        if ( !PathHelper.HasExtension( appUpdatePath, ".zip" ) )
        {
            return base.OnDownloadComplete( appUpdatePath );
        }

        // Extracts next to the archive and returns that folder, not the bundle path.
        var destination = Path.GetDirectoryName( appUpdatePath )!;

        var psi = new ProcessStartInfo( "/usr/bin/ditto" ) {
            UseShellExecute = false,
            RedirectStandardError = true
        };

        psi.ArgumentList.Add( "-x" );
        psi.ArgumentList.Add( "-k" );
        psi.ArgumentList.Add( appUpdatePath );
        psi.ArgumentList.Add( destination );

        using var process = Process.Start( psi )!;
        // Standard error is read to the end before waiting, so a full pipe cannot deadlock the
        // wait.
        var error = process.StandardError.ReadToEnd();
        process.WaitForExit();

        // A nonzero exit code is turned into an exception carrying ditto's trimmed error text.
        if ( process.ExitCode != 0 )
        {
            throw new InvalidOperationException( "Failed to extract update: " + error.Trim() );
        }

        return destination;
    }

    protected override void WriteConfig( string path, AppUpdate update )
    {
        // update.Filename is treated as the folder holding OblaRo.app. The parent PID is
        // included so the updater can tell when this process exits.
        var config = new {
            updateBundle = Path.Combine( update.Filename, "OblaRo.app" ),
            currentBundle = GetCurrentBundlePath(),
            parentPid = Environment.ProcessId,
            expectedTeamId = ExpectedTeamId
        };

        File.WriteAllText( path, System.Text.Json.JsonSerializer.Serialize( config ) );
    }

    private string GetCurrentBundlePath()
    {
        var installFolder = OblaRoContext.Paths.InstallFolder.TrimEnd( Path.DirectorySeparatorChar );

        // Use the bundle the app is running from
        if ( Path.GetFileName( installFolder ) == "MacOS"
          && Path.GetFileName( Path.GetDirectoryName( installFolder ) ) == "Contents" )
        {
            return Path.GetDirectoryName( Path.GetDirectoryName( installFolder ) )!;
        }

        // Fall back to the default install location
        return "/Applications/OblaRo.app";
    }

    protected override void RunUpdater( string jsonPath )
    {
        var updateFolder = OblaRoContext.Paths.UpdatesFolder;
        var updaterFile = "oblaro-updater";

        // Pull the embedded updater out to a real path before it can execute
        var extractedUpdaterPath = OblaRoContext.FileManager.PreparePath(
            Path.Combine( OblaRoContext.Paths.InstallFolder, updaterFile ),
            PathPrepareFlags.LongFile );

        var updaterPath = Path.Combine( updateFolder, updaterFile );

        // Any stale copy is deleted first, because File.Copy without overwrite throws if the
        // target exists.
        if ( File.Exists( updaterPath ) )
        {
            File.Delete( updaterPath );
        }

        // The updater runs from the updates folder, outside the bundle it is about to replace.
        File.Copy( extractedUpdaterPath, updaterPath );

        var process = new Process();

        process.StartInfo.FileName = updaterPath;
        process.StartInfo.ArgumentList.Add( jsonPath );
        process.StartInfo.WorkingDirectory = updateFolder;
        process.StartInfo.UseShellExecute = false;
        process.StartInfo.CreateNoWindow = false;

        if ( !process.Start() )
        {
            throw new Exception( $"Failed to start update process: {updaterPath}" );
        }

        // The app shuts down on its dispatcher after the updater starts. If there is no current
        // Application, this is skipped.
        _ = System.Windows.Application.Current?.Dispatcher.InvokeAsync( () => System.Windows.Application.Current.Shutdown() );
    }

    #endregion
}
