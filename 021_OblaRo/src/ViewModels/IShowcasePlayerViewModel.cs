using OblaRo.Models;
using OblaRo.Presentation.Composition;
using System;
using System.Threading.Tasks;

namespace OblaRo.ViewModels;

/// <summary>
/// A contract for view models with a view that plays an in-app training video (Showcase) in a modal dialog.
/// </summary>
public interface IShowcasePlayerViewModel : IViewModel, IAsyncDisposable
{
	/// <summary>
	/// Fires when the view model wants the view to close — either because the user
	/// finished (or skipped) the video, or because the user clicked the close button.
	/// </summary>
	event EventHandler? CloseRequested;

	/// <summary>
	/// Opens the player on the given showcase item.
	/// </summary>
	Task Open(ShowcaseItem item);

	/// <summary>
	/// Closes the player and releases its host.
	/// </summary>
	Task Close();

	/// <summary>
	/// Playback controls for the open showcase item.
	/// </summary>
	void TogglePlayPause();
	void Restart();
	/// <summary>
	/// Asks for the player to close by raising CloseRequested rather than closing directly.
	/// </summary>
	void RequestClose();

	/// <summary>
	/// Hosts the web-view overlay between the video layer and the chrome, and exposes its
	/// visibility controller so the chrome's info button can show/hide the gloss.
	/// </summary>
	IPresentationHost ContentHost { get; }

	/// <summary>
	/// Showcase item currently open; null before Open is called.
	/// </summary>
	ShowcaseItem? Item { get; }

	/// <summary>
	/// Download state of the video; DownloadPercent holds the progress while IsDownloading is true.
	/// </summary>
	bool IsDownloading { get; }
	float DownloadPercent { get; }
	/// <summary>
	/// Whether the video is ready to play.
	/// </summary>
	bool IsReady { get; }
	bool IsPlaying { get; }
	string TimeText { get; }
	/// <summary>
	/// Error message, if any; HasError reports whether one is present.
	/// </summary>
	string? ErrorMessage { get; }
	bool HasError { get; }

	/// <summary>
	/// Playback position as a fraction of the video's length.
	/// </summary>
	double ScrubFraction { get; set; }
	bool IsMuted { get; set; }
	/// <summary>
	/// Playback volume and mute state.
	/// </summary>
	float Volume { get; set; }
}
