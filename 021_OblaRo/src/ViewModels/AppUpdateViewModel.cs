/*
 * Backs an update dialog that lists AppUpdates, tracks the one the user selects and derives
 * display text from it. When the view appears it works out whether any listed update is an upgrade
 * and reads the updater's release track from settings. Setters raise change notifications for the
 * computed properties that depend on them. The user can close the dialog with No after asking to
 * suppress the selected update, or open the selected update's release notes in a browser.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using OblaRo.Collections;
using OblaRo.Commands;
using OblaRo.Extensions;
using OblaRo.Models;
using OblaRo.Services;
using OblaRo.Threading;

namespace OblaRo.ViewModels;

[ServiceRegistration(CreationPolicy.PerDependency, new[] { typeof(IAppUpdateViewModel) })]
public class AppUpdateViewModel : DialogViewModelBase, IAppUpdateViewModel
{
    public AppUpdateViewModel(IViewModelContext viewModelContext)
        : base(viewModelContext)
    {
        DisplayName = "Update";
    }

    #region Commands

    public bool SuppressSelectedAppUpdate { get; set; }

    public void SuppressSelected()
    {
        // The flag is set before closing, so it is already true when the No result is reported.
        SuppressSelectedAppUpdate = true;
        TryClose(DialogResult.No);
    }

    public async Task ShowSelectedReleaseNotes()
    {
        // The selection is read once, so the null check and the browser call use the same update.
        var selectedAppUpdate = SelectedAppUpdate;
        if (selectedAppUpdate?.InfoUri == null) return;
        await Commands.OpenInBrowser.Execute(selectedAppUpdate.InfoUri);
    }

    #endregion

    #region Private/Protected Methods

    protected override void OnViewAppearing()
    {
        base.OnViewAppearing();
        // This is worked out only here, so replacing AppUpdates after the view has appeared leaves
        // it unchanged.
        IsUpdateAvailable = AppUpdates.Any(u => u.IsUpgrade);
        var releaseTrack = AppSettings.Updater.ReleaseTrack;
        // A track equal to the default is never copied in, so IsNonDefaultTrack stays false unless
        // ReleaseTrack is set elsewhere.
        if (releaseTrack != Constants.ReleaseTrackDefault)
            ReleaseTrack = releaseTrack;
    }

    #endregion

    #region Data

    public bool HasAppUpdate => !AppUpdates.IsEmpty;

    public bool IsNonDefaultTrack => !string.IsNullOrEmpty( ReleaseTrack );

    private string _releaseTrack;
    public string ReleaseTrack
    {
        get { return _releaseTrack; }
        set
        {
            if (!Notifier.SetProperty( ref _releaseTrack, value ) ) return;
            OnPropertyChanged( nameof(IsNonDefaultTrack) );
            OnPropertyChanged( nameof(ReleaseTrack) );
        }
    }

    private bool _isUpdateAvailable;
    public bool IsUpdateAvailable
    {
        get { return _isUpdateAvailable; }
        set { Notifier.SetProperty( ref _isUpdateAvailable, value ); }
    }

    private AppUpdate _selectedAppUpdate;
    public AppUpdate SelectedAppUpdate
    {
        get { return _selectedAppUpdate; }
        set
        {
            if (!Notifier.SetProperty( ref _selectedAppUpdate, value ) ) return;
            OnPropertyChanged( nameof(SelectedAppUpdateFriendlyVersion) );
            OnPropertyChanged( nameof(SelectedAppUpdateReleaseNotes) );
            OnPropertyChanged( nameof(HasSelectedAppUpdate) );
            OnPropertyChanged( nameof(SelectedAppUpdate) );
        }
    }

    public string SelectedAppUpdateReleaseNotes => SelectedAppUpdate?.ReleaseNotes ?? "nothing selected";

    public string SelectedAppUpdateFriendlyVersion
    {
        get
        {
            var update = SelectedAppUpdate;
            // A null update or an unparsable version string gives "Unknown". Example: running
            // version 2.1 with a latest update at 2.0 makes isDev true, so the result is "v2.0"
            // and not "Latest Version".
            if( !Version.TryParse( update?.Version, out var version ) ) return "Unknown";
            var isDev = OblaRoContext.Version > version;
            if( update.IsLatest && !isDev ) return "Latest Version";
            return "v" + version?.ToString();
        }
    }

    private IReadOnlyArray<AppUpdate> _appUpdates = ReadOnlyArray<AppUpdate>.Empty;
    public IReadOnlyArray<AppUpdate> AppUpdates
    {
        get { return _appUpdates; }
        set
        {
            Notifier.SetProperty( ref _appUpdates, value );
            // Raised whether or not the value changed, since HasAppUpdate is computed from the
            // array.
            OnPropertyChanged( nameof(HasAppUpdate) );
        }
    }

    public bool HasSelectedAppUpdate => SelectedAppUpdate != null;

    #endregion
}
