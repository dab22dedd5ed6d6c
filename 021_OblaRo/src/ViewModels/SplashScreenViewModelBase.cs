/*
 * Drives the start dialog: pane switching, creating or opening a case, license details, and a list
 * of showcase videos with an in-app player. Each time the view appears, it selects the
 * recent-cases pane, resets the location to the default, subscribes to license status messages,
 * refreshes the license list and starts loading the showcase without awaiting it. When the view
 * disappears, it unsubscribes and disposes the player. Showcase loading reads the cache on the
 * thread pool, builds tiles, then refreshes online and rebuilds only on change. A one-way resolved
 * flag set at the end controls the hero art. An opened case closes the dialog, and closing without
 * an active license asks for confirmation first.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using OblaRo.Collections;
using OblaRo.Commands;
using OblaRo.Extensions;
using OblaRo.IO;
using OblaRo.Licensing;
using OblaRo.Logging;
using OblaRo.Messaging;
using OblaRo.Models;
using OblaRo.Services;

namespace OblaRo.ViewModels
{
	public abstract class SplashScreenViewModelBase : DialogViewModelBase
	{
		/// <summary>
		/// Invoked only in PlayShowcaseItem when no player exists; that instance is reused until
		/// DisposeShowcasePlayer clears it.
		/// </summary>
		private readonly Func<IShowcasePlayerViewModel> _showcasePlayerFactory;
		/// <summary>
		/// Defaults to NewCase, the first enum member, until OnViewAppeared sets RecentCases.
		/// </summary>
		private SplashScreenPane _activePane;
		private string _notice;
		private bool _isExpired;
		private string _path;
		private string _caseName;

		// Showcasing videos.
		private IShowcasePlayerViewModel _showcasePlayer;
		private bool _isShowcasePlayerVisible;
		private ShowcaseTile _featuredShowcaseTile;
		/// <summary>
		/// Changes from false to true only in SetShowcaseResolved and is never reset in this class.
		/// </summary>
		private bool _isShowcaseResolved;

		public Options<string> LicenseInfo { get; } = new Options<string>();
		public ObservableList<ShowcaseTile> ShowcaseVideos { get; } = new ObservableList<ShowcaseTile>();

		public SplashScreenViewModelBase(ILicenseService licenseService,
			IUpdatesService updater,
			IShowcaseService showcase,
			Func<IShowcasePlayerViewModel> showcasePlayerFactory,
			IViewModelContext viewModelContext) : base(viewModelContext)
		{
			DisplayName = string.Empty;
			LicenseService = licenseService;
			Updater = updater;
			Showcase = showcase;
			_showcasePlayerFactory = showcasePlayerFactory;

			SetViewSynchronizationEnabled(LicenseInfo, true);
			SetViewSynchronizationEnabled(ShowcaseVideos, true);
		}

		/// <summary>
		/// Failures are logged and swallowed here, and IsEnabled is left alone, unlike the
		/// parameterless overload.
		/// </summary>
		public async Task OpenCase(string path)
		{
			try
			{
				await Commands.OpenCase.Execute(path);
			}
			catch (Exception ex)
			{
				Log.Handle(ex);
			}
		}

		/// <summary>
		/// The dialog is disabled while the command runs and re-enabled in finally; exceptions
		/// still reach the caller.
		/// </summary>
		public async Task OpenCase()
		{
			try
			{
				IsEnabled = false;
				await (Commands.OpenCase.Execute());
			}
			finally
			{
				IsEnabled = true;
			}
		}

		public void ShowSupportPane()
		{
			IsSupportPaneActive = true;
		}

		public Task ShowNewCaseView()
		{
			return Commands.NewCase.Execute();
		}

		public async Task CreateCase()
		{
			try
			{
				IsEnabled = false;

				// Only the first failing check produces a message, in this order: name, location
				// given, location exists, folder collision. Example: blank name and blank path
				// show only the name message.
				var error = string.Empty;
				var caseName = CaseName;
				// The collision check joins the location with this sanitized form, while the
				// command below receives the unsanitized name.
				var caseFilename = PathHelper.SanitizeFilename(caseName, '_', false);
				var path = Path;
				if (string.IsNullOrWhiteSpace(caseName))
					error = "Please enter a valid name for the new case.";
				else if (string.IsNullOrWhiteSpace(path))
					error = "Please choose a location for the new case.";
				else if (!ViewModelContext.FileManager.IsFolder(path))
					error = "Please choose an existing location for the new case.";
				else if (ViewModelContext.FileManager.IsFolder(System.IO.Path.Combine(path, caseFilename)))
					error = "This case folder already exists in the specified location.";

				// The early return still passes through finally, so the dialog is re-enabled.
				if (!string.IsNullOrEmpty(error))
				{
					await NavigationService.ShowWarningDialog(error);
					return;
				}

				var parameter = new NewCaseCommandParameter(caseName, path);
				await Commands.NewCase.Execute(parameter);
			}
			finally
			{
				IsEnabled = true;
			}
		}

		public async Task BrowseForCaseFolder()
		{
			// The current Path seeds the dialog; a cancelled dialog leaves Path unchanged and only
			// the first chosen path is kept.
			var result = await NavigationService.ShowOpenFolderDialog(Path, "Select Location for Case Folder");
			if (!result.Result)
				return;

			Path = result.Paths[0];
		}

		public Task OpenSupportSite()
		{
			return Commands.OpenInBrowser.Execute("https://www.vendor.example/support");
		}

		public Task OpenTrainingSite()
		{
			return Commands.OpenInBrowser.Execute("https://www.vendor.example/training");
		}

		protected override void OnViewAppeared()
		{
			base.OnViewAppeared();

			// Every appearance discards any earlier pane choice and location.
			ActivePane = SplashScreenPane.RecentCases;
			Path = ViewModelContext.Paths.DefaultCaseFolderLocation;

			// Paired with the Unregister call in OnViewDisappeared.
			ViewModelContext.AppMessenger.Register<LicenseStatusChangedMessage>(this, HandleLicenseStatusChanged);
			RefreshLicense();

			// Not awaited, so the view appears without waiting for the network; faults go to
			// HandleFaulted.
			RefreshShowcase().HandleFaulted();
		}

		protected override void OnViewDisappeared()
		{
			ViewModelContext.AppMessenger.Unregister<LicenseStatusChangedMessage>(this);
			DisposeShowcasePlayer();
			base.OnViewDisappeared();
		}

		// ------------------- Showcasing videos -------------------

		private async Task RefreshShowcase()
		{
			try
			{
				// The early return still runs finally, so the hero art can show when the feature
				// is off.
				if (!Globals.HasFeature(Feature.Showcase_Online))
					return;

				// Cached items appear first; the online refresh rebuilds the tiles a second time
				// only when it reports a change.
				await Task.Run(() => Showcase.LoadFromCache());
				RebuildShowcaseTiles();

				var changed = await Showcase.Refresh();
				if (changed)
					RebuildShowcaseTiles();
			}
			finally
			{
				SetShowcaseResolved();
			}
		}

		private void SetShowcaseResolved()
		{
			// Makes the IsHeroArtVisible notification fire once.
			if (_isShowcaseResolved)
				return;

			_isShowcaseResolved = true;
			OnPropertyChanged(nameof(IsHeroArtVisible));
		}

		private void RebuildShowcaseTiles()
		{
			// Only Video items become tiles; the snapshot feeds both the list and the
			// featured-tile lookup.
			var videos = Showcase.Items.ReadOnly
				.Where(i => i.KindValue == ShowcaseItemKind.Video)
				.Select(i => new ShowcaseTile(i, Showcase, PlayShowcaseItem))
				.ToReadOnly();

			ShowcaseVideos.SetItems(videos);

			var featured = Showcase.FeaturedItem;
			if (featured != null)
			{
				// The tile is replaced only when the featured id changes, so a rebuild with the
				// same featured item keeps its tile. A matching list tile is reused, otherwise a
				// standalone tile is built.
				if (FeaturedShowcaseTile?.Item.Id != featured.Id)
					FeaturedShowcaseTile = videos.FirstOrDefault(t => t.Item.Id == featured.Id)
						?? new ShowcaseTile(featured, Showcase, PlayShowcaseItem);
			}
			else
			{
				FeaturedShowcaseTile = null;
			}

			// A computed property, so its change must be raised by hand after SetItems.
			OnPropertyChanged(nameof(HasShowcaseVideos));

			// Thumbnails load after the tiles are visible; each updates its own thumbnail when it arrives.
			foreach (var tile in ShowcaseVideos.ReadOnly)
				tile.LoadThumbnail().HandleFaulted();

			FeaturedShowcaseTile?.LoadThumbnail().HandleFaulted();
		}

		// Opens a showcase item in the in-app video player. Used by both the tiles and the featured hero.
		public void PlayShowcaseItem(OblaRo.Models.ShowcaseItem item)
		{
			// The player and its CloseRequested wiring are created together, so the handler is
			// attached once per instance.
			if (ShowcasePlayer == null)
			{
				ShowcasePlayer = _showcasePlayerFactory();
				ShowcasePlayer.CloseRequested += (_, _) => CloseShowcasePlayer();
			}

			IsShowcasePlayerVisible = true;
			// Open runs without being awaited; the overlay is shown before playback is ready.
			ShowcasePlayer.Open(item).HandleFaulted();
		}

		// Plays the featured video.
		public void PlayFeaturedShowcase()
		{
			if (FeaturedShowcaseTile != null)
				PlayShowcaseItem(FeaturedShowcaseTile.Item);
		}

		/// <summary>
		/// Hides and closes but keeps the instance for reuse; only DisposeShowcasePlayer drops it.
		/// </summary>
		public void CloseShowcasePlayer()
		{
			IsShowcasePlayerVisible = false;
			ShowcasePlayer?.Close().HandleFaulted();
		}

		private void DisposeShowcasePlayer()
		{
			IsShowcasePlayerVisible = false;

			// The property is cleared before disposal starts, so bindings release the player and
			// the next play creates a new one.
			var player = _showcasePlayer;
			if (player is null)
				return;

			ShowcasePlayer = null;
			player.DisposeAsync().AsTask().HandleFaulted();
		}

		/// <summary>
		/// Returning false keeps the dialog open. An active license closes without asking;
		/// otherwise only a Yes answer proceeds, running the exit command before returning true.
		/// </summary>
		protected override async Task<bool> CanClose(object parameter)
		{
			// If already licensed, dont show a warning if the user is closing OblaRo
			if (OblaRoContext.LicenseStatus.IsActive())
				return true;

			var dialog = NavigationService.CreateMessageDialog();
			var message = "Would you like to close OblaRo without activating a license?" + Environment.NewLine + Environment.NewLine
				+ "The next time you launch OblaRo you will be prompted again to activate a license.";
			dialog.Configure(message, "Confirm", "Exit OblaRo", "Cancel");

			var result = await dialog.ShowDialog();
			if (result != DialogResult.Yes)
				return false;

			await Commands.Exit.Execute();
			return true;
		}

		protected override async Task OnCaseOpened(CaseOpenedMessage msg)
		{
			// Allow the base to perform any shared work.
			await base.OnCaseOpened(msg);

			// Close the splash screen.
			try
			{
				// Closes only when the case can be held; the using releases the hold right after
				// TryClose starts, since it is not awaited. Errors are logged.
				if (ViewModelContext.Case.TryHold(out var caseContext))
				{
					using (caseContext)
					{
						TryClose().HandleFaulted();
					}
				}
			}
			catch (Exception ex)
			{
				Log.Handle(ex);
			}
		}

		private void RefreshLicense()
		{
			IsExpired = false;
			// Cleared before the status is read, so entries from an earlier status do not linger.
			LicenseInfo.Clear();

			var items = LicenseService.Status
				.GetInfo(out var hasValidLicense)
				.SelectToReadOnly(i => Option.Create(i.Key, i.Value));

			LicenseInfo.SetItems(items);
			IsExpired = hasValidLicense;
		}

		private Task HandleLicenseStatusChanged(object a, LicenseStatusChangedMessage message, CancellationToken token)
		{
			// Adapts the synchronous refresh to the Task-returning handler shape; the token is not
			// consulted.
			return TaskHelper.InvokeAndReturnAsTask(() => RefreshLicense());
		}

		/// <summary>
		/// The seven pane flags derive from this value, so each real change raises all of them plus
		/// itself; an unchanged value raises nothing.
		/// </summary>
		private SplashScreenPane ActivePane
		{
			get { return _activePane; }
			set
			{
				if (!Notifier.SetProperty(ref _activePane, value))
					return;

				OnPropertyChanged(nameof(IsNewCasePaneActive));
				OnPropertyChanged(nameof(IsOpenCasePaneActive));
				OnPropertyChanged(nameof(IsRecentCasesPaneActive));
				OnPropertyChanged(nameof(IsReleaseNotesPaneActive));
				OnPropertyChanged(nameof(IsSupportPaneActive));
				OnPropertyChanged(nameof(IsTrainingPaneActive));
				OnPropertyChanged(nameof(IsLicensePaneActive));
				OnPropertyChanged(nameof(ActivePane));
			}
		}

		#region Pane activation properties

		/// <summary>
		/// Each pane setter ignores false, so a pane is left only by setting another one true.
		/// Example: setting IsSupportPaneActive to false while Support is active keeps Support.
		/// </summary>
		public bool IsNewCasePaneActive
		{
			get { return ActivePane == SplashScreenPane.NewCase; }
			set
			{
				if (value)
					ActivePane = SplashScreenPane.NewCase;
			}
		}

		public bool IsOpenCasePaneActive
		{
			get { return ActivePane == SplashScreenPane.OpenCase; }
			set
			{
				if (value)
					ActivePane = SplashScreenPane.OpenCase;
			}
		}

		public bool IsRecentCasesPaneActive
		{
			get { return ActivePane == SplashScreenPane.RecentCases; }
			set
			{
				if (value)
					ActivePane = SplashScreenPane.RecentCases;
			}
		}

		public bool IsReleaseNotesPaneActive
		{
			get { return ActivePane == SplashScreenPane.ReleaseNotes; }
			set
			{
				if (value)
					ActivePane = SplashScreenPane.ReleaseNotes;
			}
		}

		public bool IsSupportPaneActive
		{
			get { return ActivePane == SplashScreenPane.Support; }
			set
			{
				if (value)
					ActivePane = SplashScreenPane.Support;
			}
		}

		public bool IsTrainingPaneActive
		{
			get { return ActivePane == SplashScreenPane.Training; }
			set
			{
				if (value)
					ActivePane = SplashScreenPane.Training;
			}
		}

		public bool IsLicensePaneActive
		{
			get { return ActivePane == SplashScreenPane.License; }
			set
			{
				if (value)
					ActivePane = SplashScreenPane.License;
			}
		}
		#endregion

		public string Copyright => Properties.Resources.App_Copyright.Format(BuildInfo.BuiltAtYear);

		public string Notice
		{
			get { return _notice; }
			set { Notifier.SetProperty(ref _notice, value); }
		}

		public bool IsExpired
		{
			get { return _isExpired; }
			set { Notifier.SetProperty(ref _isExpired, value); }
		}

		/// <summary>
		/// Both values must be non-whitespace; the Path and CaseName setters raise this.
		/// </summary>
		public bool HasCaseNameAndPath => !string.IsNullOrWhiteSpace(Path) && !string.IsNullOrWhiteSpace(CaseName);

		public string Path
		{
			get { return _path; }
			set
			{
				if (!Notifier.SetProperty(ref _path, value))
					return;

				OnPropertyChanged(nameof(HasCaseNameAndPath));
				OnPropertyChanged(nameof(Path));
			}
		}

		public string CaseName
		{
			get { return _caseName; }
			set
			{
				// Null is stored as is; any other input is sanitized with '_' before comparison,
				// so the stored name can differ from what was typed.
				if (value != null)
					value = PathHelper.SanitizeFilename(value, '_', true);
				if (!Notifier.SetProperty(ref _caseName, value))
					return;

				OnPropertyChanged(nameof(HasCaseNameAndPath));
				OnPropertyChanged(nameof(CaseName));
			}
		}

		public ILicenseService LicenseService { get; }

		public IUpdatesService Updater { get; }

		public IShowcaseService Showcase { get; }

		/// <summary>
		/// Computed from the list, so RebuildShowcaseTiles raises its change.
		/// </summary>
		public bool HasShowcaseVideos => ShowcaseVideos.Count > 0;

		public ShowcaseTile FeaturedShowcaseTile
		{
			get { return _featuredShowcaseTile; }
			private set
			{
				// HasFeaturedShowcase and IsHeroArtVisible both read this tile, so they are raised
				// with it.
				if (!Notifier.SetProperty(ref _featuredShowcaseTile, value))
					return;

				OnPropertyChanged(nameof(HasFeaturedShowcase));
				OnPropertyChanged(nameof(IsHeroArtVisible));
				OnPropertyChanged(nameof(FeaturedShowcaseTile));
			}
		}

		public bool HasFeaturedShowcase => FeaturedShowcaseTile != null;

		// Shows the hero object art only once showcase resolution has finished and no featured video
		// replaced it — otherwise the art would flash before the video cover appears.
		public bool IsHeroArtVisible => _isShowcaseResolved && FeaturedShowcaseTile == null;

		public IShowcasePlayerViewModel ShowcasePlayer
		{
			get { return _showcasePlayer; }
			// Only this class sets the player, through PlayShowcaseItem and DisposeShowcasePlayer.
			private set { Notifier.SetProperty(ref _showcasePlayer, value); }
		}

		public bool IsShowcasePlayerVisible
		{
			get { return _isShowcasePlayerVisible; }
			private set { Notifier.SetProperty(ref _isShowcasePlayerVisible, value); }
		}

		private enum SplashScreenPane
		{
			NewCase,
			OpenCase,
			RecentCases,
			ReleaseNotes,
			Support,
			Training,
			License
		}
	}
}
