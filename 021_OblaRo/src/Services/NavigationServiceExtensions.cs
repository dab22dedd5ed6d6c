using OblaRo.Collections;
using OblaRo.Drawing;
using OblaRo.Drawing.Animation;
using OblaRo.Messaging;
using OblaRo.Models;
using OblaRo.Presentation.Composition;
using OblaRo.ViewModels;
using OblaRo.ViewModels.Designations;
using OblaRo.ViewModels.MediaTrees;
using OblaRo.ViewModels.Presentation;

namespace OblaRo.Services;

public static class NavigationServiceExtensions
{
	public static Task<DialogResult> ShowMessageDialog(this INavigationService n, IMessageBoxConfig config)
		=> n.CreateMessageDialog(config).ShowDialog();

	public static Task<DialogResult> ShowMessageDialog(this INavigationService n, String message, String? title = null)
		=> n.CreateMessageDialog(MessageBox.Info(message, title)).ShowDialog();

	/// <summary>Shows a simple dialog with an error icon. If dialog is configured to be presentation
	/// friendly and app is presenting, shows a notification instead.</summary>
	public static Task<DialogResult> ShowWarningDialog(this INavigationService n, String message, String? title = null, Boolean doNotSuppress = false)
	{
		var d = n.CreateMessageDialog(null);
		d.Configure(message, title);
		return d.ShowWarningDialog(doNotSuppress);
	}

	/// <summary>Shows a simple dialog with an error icon. If dialog is configured to be presentation
	/// friendly and app is presenting, shows a notification instead.</summary>
	public static Task<DialogResult> ShowWarningDialog(this IMessageBoxViewModel dialog, Boolean doNotSuppress = false)
	{
		// The Error icon and an "Error" title are forced, despite the Warning name.
		dialog.Icon = MessageBoxIcon.Error;

		if (String.IsNullOrWhiteSpace(dialog.Title))
			dialog.Title = "Error";

		var forceSuppress = dialog.ViewModelContext.AppSettings.Presentation.SuppressErrorsWhenPresenting;
		var isPresenting = dialog.NavigationService.Presentation.IsPresenting;
		// Suppression needs all three conditions: presenting, the setting on, and the caller not
		// opting out.
		var suppress = !doNotSuppress & isPresenting & forceSuppress; // uses `&` because they are already calculated

		if (suppress)
		{
			dialog.ViewModelContext.AppMessenger.Notify(dialog.Message);
			// The suppressed dialog counts as answered Yes, so callers carry on as if the user
			// acknowledged it.
			return Task.FromResult(DialogResult.Yes);
		}
		else
			return dialog.ShowDialog();
	}

	/// <summary>Shows an error dialog with the provided exception.</summary>
	public static Task ShowErrorDialog(this INavigationService n, Exception? ex, String? message = null, String? title = null)
	{
		// A null exception leaves details null, and the comparison with false is then false, so
		// nothing is appended.
		var details = ex?.ToString();
		// A single-line ToString gets the stack trace appended so the details still show where the
		// error came from.
		if (details?.Contains('\n') == false)
			details += $"{Str.Nl}{ex?.StackTrace}";

		// Message order is the caller's text, then the exception message, then a generic line.
		message ??= ex?.Message ?? "An error has occurred.";
		return n.ShowErrorDialog(message, title, details, ex);
	}

	/// <summary>Gets what you'd see presented from the active tree view, or active viewer pane or, if
	/// nothing is being presented currently, the current viewer pane.</summary>
	public static PublishInfo FindContentToPublish(this INavigationService ns)
	{
		// Nothing is offered while on air, ahead of every other check.
		if (ns.Presentation.IsPresentingOnAir)
			return PublishInfo.None;

		// A focused transcript viewer takes priority over the Viewer and the Media Bar.
		if (ns.HotkeyFocusedViewModel is ITranscriptViewerViewModel)
			return PublishInfo.TranscriptSelectionAsVideo;

		var presentation = ns.Presentation;

		if (Globals.HasFeature_Obsidian && presentation.Viewer.IsShown && presentation.PresentationScript is DesignationScript)
		{
			var isSceneCompPlaylist = presentation.TryGetViewerPlaylist(out _, out _, out _);
			if (!isSceneCompPlaylist && PresentationSceneReader.ShowsImageInActivePane(presentation.ViewerHost.State))
				return PublishInfo.ViewerContentAsLink;
		}

		var viewerContent = presentation.ViewerContent;

		// if Viewer drawings are showing, then present the Viewer drawings

		if (presentation.Viewer.IsShown)
		{
			var drawings = viewerContent.DescendantMediaDrawings;

			if (drawings.Count > 0)
			{
				var isPlaylist = viewerContent.ActiveCanvas is ScriptCanvas canvas && canvas.IsVisible && canvas.CurrentScene != null;

				// Linked media is used only when the Viewer isn't playing a script scene but the
				// presentation canvas is, and that canvas accepts the Viewer's active panes.
				if ((!isPlaylist && presentation.PresentationContent.ActiveCanvas is ScriptCanvas c && c.IsVisible && c.CurrentScene != null) &&
					(viewerContent.MediaContainer?.ActivePanes is { } panes && c.CanShowLinkedMedia(panes, true)))
				{
					return PublishInfo.ViewerContentAsLink;
				}

				var hasAudiovisuals = drawings.OfType<AudiovisualDrawing>().Any();
				// A null MediaContainer makes both comparisons false.
				var viewerMultiImages = viewerContent.MediaContainer?.Panes.OfType<MediaPane>().Count() > 1;
				var presentationSingleImage = presentation.PresentationContent.MediaContainer?.Panes.OfType<MediaPane>().Count() == 1;
				var isStopped = viewerMultiImages || presentationSingleImage;

				if (hasAudiovisuals || isPlaylist)
					return PublishInfo.ViewerContent;

				if (isStopped)
					return PublishInfo.ViewerContent;

				return PublishInfo.ViewerPaneContent;
			}

			// A native file is offered only when the Viewer has no media drawings.
			var nativeFile = presentation.Viewer.NativeItem?.Path;
			if (nativeFile != null)
				return PublishInfo.Native(Path.GetFileName(nativeFile));
		}

		// else, check the MediaBar

		var activeTree = ns.MediaBar.ActiveContent;
		// A null active tree yields an empty list. Only the first selected record is used below.
		IReadOnlyArray<ICaseRecord> roots = activeTree?.TreeItems.SelectedDescendants.SelectToReadOnlyWhereNotNull(d => d.Item)
			?? ReadOnlyArray<ICaseRecord>.Empty;

		if (roots.Count == 0)
			return PublishInfo.None;

		// Presentation doesn't play notebooks (if native) or child records so we need to ask for it's actual attachment.
		var snapshot = roots[0] as IMediaRecord;
		if (roots[0] is Notebook nb)
		{
			if (nb.IsNative)
			{
				// A native notebook with no resolvable path falls back to its attachment.
				var path = nb.GetAbsoluteNativeFilePath();
				if (path != null)
					return PublishInfo.Native(Path.GetFileName(path));
			}

			snapshot = nb.Attachment;
		}

		if (snapshot == null)
			return PublishInfo.None;

		// Roots is non-empty here, so activeTree can't be null.
		return PublishInfo.MediaBarRecord(snapshot, activeTree!);
	}
}
