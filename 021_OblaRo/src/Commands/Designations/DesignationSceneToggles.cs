/*
 * Toggles parts of the presented designation scene (the media-clock driver video, the transcript
 * band and the split-screen layout of linked documents) and clears linked media. Each Can method
 * checks the same conditions its command checks, starting with TryGetScene. Each toggle has the
 * composer build an updated composition from a command, then hands it to Apply, which attaches it,
 * stores the new scene overrides and registers undo and redo steps that restore both.
 * ClearLinkedMedia first tries the context's own clearing and only then falls back to removing
 * shown linked containers one at a time.
 */
using System.Linq;
using System.Threading.Tasks;
using OblaRo.Graphics;
using OblaRo.Graphics.Composition;
using OblaRo.Models;
using OblaRo.Presentation.Commands;
using OblaRo.Presentation.Composition;
using OblaRo.Services;
using OblaRo.ViewModels.Presentation;

namespace OblaRo.Commands.Designations;

internal static class DesignationSceneToggles
{
	internal static bool CanToggleVideo(IPresentationViewModel viewModel)
	{
		if (!TryGetScene(viewModel, out var composition, out _))
		{
			return false;
		}

		// Video can only be toggled when there is deposition content and a visual whose key
		// matches the composition's media clock driver.
		return viewModel.HasDepositionContent && FindDriverVideo(composition) is not null;
	}

	internal static CommandResult ToggleVideo(IPresentationViewModel viewModel)
	{
		if (!TryGetScene(viewModel, out var composition, out var host) ||
		    FindDriverVideo(composition) is not { } video)
		{
			return CommandResult.Cancelled;
		}

		var currentlyVisible = video.IsVisible;
		var command = new SetVisualVisibilityCommand(video.Id, !currentlyVisible);
		if (!viewModel.ViewModelContext.Composer.TryApply(composition, command, out var updated))
		{
			return CommandResult.Cancelled;
		}

		var context = viewModel.ViewModelContext;
		// True only when the current scene record is attached to a Designation whose attributes
		// set HideVideo.
		var hiddenByRecord = context.TryGetCurrentSceneRecord(host, out var record) &&
		                     record.Attachment is Designation designation &&
		                     designation.Attributes?.HideVideo == true;
		// Example: visible video, record HideVideo false, so hiding stores VideoHidden = true;
		// with record HideVideo true, hiding matches the record and VideoHidden becomes null.
		var previousOverrides = context.GetSceneOverrides(host);
		var overrides = previousOverrides with
		{
			// Record the intended video visibility only when it differs from the record's
			// stored `HideVideo` -- otherwise drop the override.
			VideoHidden = currentlyVisible != hiddenByRecord ? currentlyVisible : null,
		};
		Apply(viewModel, host, composition, updated, overrides,
			new UserAction(currentlyVisible ? "Hide Video" : "Show Video"));
		return CommandResult.Completed;
	}

	internal static bool CanToggleText(IPresentationViewModel viewModel)
	{
		if (!TryGetScene(viewModel, out var composition, out _))
		{
			return false;
		}

		return FindBand(composition) is not null;
	}

	internal static CommandResult ToggleText(IPresentationViewModel viewModel)
	{
		if (!TryGetScene(viewModel, out var composition, out var host) ||
		    FindBand(composition) is not { } band)
		{
			return CommandResult.Cancelled;
		}

		var currentlyVisible = band.IsVisible;
		var command = new SetTranscriptBandVisibilityCommand(!currentlyVisible);
		if (!viewModel.ViewModelContext.Composer.TryApply(composition, command, out var updated))
		{
			return CommandResult.Cancelled;
		}

		var previousOverrides = viewModel.ViewModelContext.GetSceneOverrides(host);
		// Hiding stores TextHidden = true, while showing clears the override to null rather than
		// storing false.
		var overrides = previousOverrides with { TextHidden = currentlyVisible ? true : null };
		Apply(viewModel, host, composition, updated, overrides,
			new UserAction(currentlyVisible ? "Hide Scrolling Text" : "Show Scrolling Text"));
		return CommandResult.Completed;
	}

	internal static bool CanToggleLinkSplitScreen(IPresentationViewModel viewModel)
	{
		if (!TryGetScene(viewModel, out var composition, out var host))
		{
			return false;
		}

		var clocks = host.State.Clocks;
		var shown = PresentationSceneReader.FindShownLinkedContainers(composition, clocks);
		if (shown.Count == 0)
		{
			return false;
		}

		// A shown split-screen container can always be toggled back; otherwise setting
		// split-screen is offered only when the video does not read as hidden.
		if (shown.Any(PresentationSceneReader.IsSplitScreenLinkedContainer))
		{
			return true;
		}

		return PresentationSceneReader.ReadVideoHidden(composition, clocks) is false;
	}

	internal static CommandResult ToggleLinkSplitScreen(IPresentationViewModel viewModel)
	{
		if (!TryGetScene(viewModel, out var composition, out var host))
		{
			return CommandResult.Cancelled;
		}

		var state = host.State;
		var shown = PresentationSceneReader.FindShownLinkedContainers(composition, state.Clocks);
		if (shown.Count == 0)
		{
			return CommandResult.Cancelled;
		}

		var splitFlagShown = shown.Any(PresentationSceneReader.IsSplitScreenLinkedContainer);
		if (!splitFlagShown && PresentationSceneReader.ReadVideoHidden(composition, state.Clocks))
		{
			return CommandResult.Cancelled;
		}

		// When split-screen is shown, the layout command gets a null layout to restore. Otherwise
		// it gets the link split layout from the designation settings, and a missing one cancels.
		var restoreLayout = splitFlagShown;
		Layout.Anchored link = restoreLayout
			? null
			: PresentationComposer.GetLinkSplitLayout(viewModel.AppSettings.Designations);
		if (!restoreLayout && link is null)
		{
			return CommandResult.Cancelled;
		}

		var layout = new SetLinkedDocumentsLayoutCommand((Layout)link);
		if (!viewModel.ViewModelContext.Composer.TryApply(composition, layout, out var updated))
		{
			return CommandResult.Cancelled;
		}

		var overrides = viewModel.ViewModelContext.GetSceneOverrides(host)
			with
			{
				// Unset flips the flag back to false explicitly rather than dropping it.
				LinkSplitScreen = !splitFlagShown,
			};
		Apply(viewModel, host, composition, updated, overrides,
			new UserAction(restoreLayout ? "Unset link split-screen" : "Set link split-screen"));
		return CommandResult.Completed;
	}

	internal static bool CanClearLinkedMedia(IPresentationViewModel viewModel)
	{
		if (!TryGetScene(viewModel, out _, out _))
		{
			return false;
		}

		return HasShownLinkedContainer(viewModel);
	}

	internal static async Task<CommandResult> ClearLinkedMedia(IPresentationViewModel viewModel, ICommand command)
	{
		if (viewModel?.ContentHost is not { State: { } state } host)
		{
			return CommandResult.Cancelled;
		}

		var composition = state.Composition;
		var shown = PresentationSceneReader.FindShownLinkedContainers(composition, state.Clocks);

		if (shown.Count == 0)
		{
			return CommandResult.Cancelled;
		}

		// If the context clears the media itself, its result stands and nothing below runs.
		if (await viewModel.ViewModelContext.TryClearLinkedMedia(
			    host, viewModel.UndoService, new UserAction(command)))
		{
			return CommandResult.Completed;
		}

		var visualComposer = viewModel.ViewModelContext.Composer;
		var group = composition;
		var removedAny = 0;
		// Each removal is applied to the result of the previous one, so removals build on each
		// other; failed removals are skipped and not counted.
		foreach (var container in shown)
		{
			if (visualComposer.TryApply(group, new RemoveVisualCommand(container.Id), out var afterCancel))
			{
				group = afterCancel;
				removedAny++;
			}
		}

		if (removedAny == 0)
		{
			return CommandResult.Cancelled;
		}

		// The final composition is attached, and undo is registered against the composition from
		// before any removal.
		host.Attach(group);
		viewModel.AddUndoAction(composition, group, host, command);
		return CommandResult.Completed;
	}

	private static bool TryGetScene(IPresentationViewModel viewModel, out Composition composition,
		out IPresentationHost host)
	{
		host = viewModel?.ContentHost;
		composition = host?.State.Composition;
		// A scene counts only when it exists, is not Composition.Empty and has a visible root.
		return composition is not null && composition != Composition.Empty && composition.Root.IsVisible;
	}

	private static bool HasShownLinkedContainer(IPresentationViewModel viewModel)
	{
		// Reads ContentHost without a null check, so it relies on callers having passed
		// TryGetScene first.
		var state = viewModel.ContentHost.State;
		return PresentationSceneReader
			.FindShownLinkedContainers(state.Composition, state.Clocks)
			.Count > 0;
	}

	private static Visual FindDriverVideo(Composition composition)
	{
		if (composition?.MediaClockDriver is not { } driverKey)
		{
			return null;
		}

		// Returns the first visual whose key equals the driver key, or null when the composition
		// has no driver.
		return composition.Root.FindFirstVisual(v => v.Key == driverKey);
	}

	private static Visual FindBand(Composition composition)
	{
		if (composition is null)
		{
			return null;
		}

		// The transcript band is the first visual whose key head is "transcriptBand".
		return composition.Root.FindFirstVisual(v => v.Key.Head == "transcriptBand");
	}

	private static void Apply(IPresentationViewModel viewModel, IPresentationHost host, Composition previous,
		Composition next, SceneOverrides overrides, UserAction action)
	{
		var prez = viewModel.ViewModelContext;
		// Read before the new overrides are set, so undo can restore the earlier values.
		var previousOverrides = prez.GetSceneOverrides(host);

		host.Attach(next);

		// When storing fails, undo and redo only swap compositions and leave the overrides
		// untouched.
		var recorded = prez.TrySetSceneOverrides(host, overrides);

		viewModel.UndoService.AddAction(() =>
		{
			host.Attach(previous);
			if (recorded)
			{
				prez.TrySetSceneOverrides(host, previousOverrides);
			}
		}, () =>
		{
			host.Attach(next);
			if (recorded)
			{
				prez.TrySetSceneOverrides(host, overrides);
			}
		}, action);
	}
}
