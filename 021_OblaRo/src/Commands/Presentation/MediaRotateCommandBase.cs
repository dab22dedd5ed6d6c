/*
 * Rotates the media behind a presentation item. It stores the new angle on the source page or
 * audiovisual segment, saves that record and registers undo/redo. Update works from a MediaDrawing
 * and sets its brush rotation directly. UpdateObsidian picks a pane from the composition and
 * pushes a rotation command through the composer. Both paths ask for confirmation before rotating
 * a page that has children. Subclasses supply the target angle through GetRotation.
 */
using System.Linq;
using System.Threading.Tasks;
using Autofac;
using Humanizer;
using OblaRo.Collections;
using OblaRo.Data;
using OblaRo.Commands.Presentation;
using OblaRo.Drawing;
using OblaRo.Messaging;
using OblaRo.Models;
using OblaRo.Services;
using OblaRo.Spatial;
using OblaRo.ViewModels;
using OblaRo.ViewModels.Presentation;
using OblaRo.Graphics.Composition;
using OblaRo.Presentation;
using OblaRo.Presentation.Commands;
using OblaRo.Presentation.Composition;

namespace OblaRo.Commands.Presentation
{
	public abstract class MediaRotateCommandBase : MediaCommandBase
	{
		/// <summary>
		/// Static, so it is shared by every instance and subclass. It holds L1Id values whose
		/// confirmation dialog is skipped from then on.
		/// </summary>
		private static readonly IndexedList<int> _alwaysContinueForDocumentPrimaryKeys = new IndexedList<int>();

		public MediaRotateCommandBase(ICommandContext commandContext)
			: base(commandContext)
		{ }

		protected override async Task Update(MediaDrawing media, IPresentationViewModel viewModel, ICaseContext caseContext)
		{
			var brush = media.GetFill() as MediaBrush;
			var page = media.RecordSet.MediaSourceRecord as Page;
			var segment = media.RecordSet.MediaSourceRecord as AudiovisualSegment;

			// Rotation needs both a media brush to redraw and a page or segment whose attributes
			// hold the angle.
			if (brush == null || (page == null && segment == null))
			{
				CommandContext.Messenger.Notify("Nothing to rotate.");
				return;
			}

			// The prompt appears only for a page-backed drawing that has no children of its own
			// while its page does.
			if (page != null && media.ChildCount == 0 && page.ChildCount > 0)
			{
				if (!await ConfirmRotateTreated(page))
					return;
			}

			var record = (IL2Media)page ?? segment;

			if (record == null)
				return;

			// Page attributes win when present; otherwise the segment's attributes are used.
			var opts = (IAnnotateableAttributes)page?.GetAttributes() ?? segment?.GetAttributes();
			var oldRotation = opts.RotationDegrees;
			var newRotation = GetRotation(oldRotation, media, viewModel);

			// Apply and Undo capture opts, brush and record. Each one does nothing if a case hold
			// cannot be taken; otherwise it sets the in-memory values before saving.
			async Task Apply()
			{
				if (!CommandContext.Case.TryHold(out var caseScope))
					return;

				using (caseScope)
				{
					opts.RotationDegrees = newRotation;
					brush.Rotation = newRotation;

					await caseScope.Repository.Write(w => w.Save(record));
				}
			}

			async Task Undo()
			{
				if (!CommandContext.Case.TryHold(out var caseScope))
					return;

				using (caseScope)
				{
					opts.RotationDegrees = oldRotation;
					brush.Rotation = oldRotation;

					await caseScope.Repository.Write(w => w.Save(record));
				}
			}

			// Undo is passed as the undo delegate and Apply as the redo delegate; the entry is
			// added before the first Apply runs.
			viewModel.UndoService.AddAction(new UndoRedoDelegates(Undo, Apply, new UserAction(this)));

			await Apply();

			// For example, old 90 and new 180 give 90, while old 90 and new 0 give -90.
			var deltaRotation = newRotation - oldRotation;

			CommandContext.Messenger.Notify($"Rotated {record.GetLabel()} by {"degree".ToQuantity(deltaRotation)}.");
		}

		protected override async Task<CommandResult> UpdateObsidian(IPresentationViewModel viewModel, ICaseContext caseContext)
		{
			// Pane 0 is used when no active pane exposes an index; if no pane matches, the first
			// pane read is taken.
			var paneIndex = 0;
			var composition = viewModel.ContentHost.State.Composition;

			if (viewModel.ContentHost.State.Interaction.ActivePane?.Key.TryGetPaneIndex(out var ap) == true)
				paneIndex = ap;

			var panes = await PresentationSceneReader.ReadPanes(composition, caseContext.Repository);
			var paneContent = panes.FirstOrDefault(p => p.PaneIndex == paneIndex) ?? panes.FirstOrDefault();
			var page = paneContent?.Record?.MediaSourceRecord as Page;
			var segment = paneContent?.Record?.MediaSourceRecord as AudiovisualSegment;

			if (paneContent is null || (page is null && segment is null))
			{
				CommandContext.Messenger.Notify("Nothing to rotate.");
				return CommandResult.Cancelled;
			}

			if (page != null && paneContent.Record is Models.Page && page.ChildCount > 0)
			{
				if (!await ConfirmRotateTreated(page))
					return CommandResult.Cancelled;
			}

			var record = (IL2Media)page ?? segment;

			if (record == null)
				return CommandResult.Cancelled;

			var opts = (IAnnotateableAttributes)page?.GetAttributes() ?? segment?.GetAttributes();
			var oldRotation = opts.RotationDegrees;
			// No drawing exists on this path, so GetRotation receives null for media.
			var newRotation = GetRotation(oldRotation, null, viewModel);
			// The visual id is captured once so that later undo and redo target the same visual.
			var mediaId = paneContent.Media.Id;

			async Task Apply()
			{
				if (!CommandContext.Case.TryHold(out var caseScope))
					return;

				using (caseScope)
				{
					opts.RotationDegrees = newRotation;
					await caseScope.Repository.Write(w => w.Save(record));
					// The composition is updated only after the record has been saved.
					ApplyRotation(viewModel, mediaId, newRotation);
				}
			}

			async Task Undo()
			{
				if (!CommandContext.Case.TryHold(out var caseScope))
					return;

				using (caseScope)
				{
					opts.RotationDegrees = oldRotation;
					await caseScope.Repository.Write(w => w.Save(record));
					ApplyRotation(viewModel, mediaId, oldRotation);
				}
			}

			viewModel.UndoService.AddAction(new UndoRedoDelegates(Undo, Apply, new UserAction(this)));

			await Apply();

			var deltaRotation = newRotation - oldRotation;

			CommandContext.Messenger.Notify($"Rotated {record.GetLabel()} by {"degree".ToQuantity(deltaRotation)}.");
			return CommandResult.Completed;
		}

		private static void ApplyRotation(IPresentationViewModel viewModel, Id<Graphics.Visual> mediaId, float degrees)
		{
			var host = viewModel.ContentHost;
			var command = new SetMediaRotationCommand(mediaId, new Angle(degrees, AngleUnits.Degrees));

			// The new composition is attached only when TryApply succeeds; otherwise the displayed
			// composition is left unchanged.
			if (viewModel.ViewModelContext.Composer.TryApply(host.State.Composition, command,
			    out var updated))
				host.Attach(updated);
		}

		private async Task<bool> ConfirmRotateTreated(Page page)
		{
			// A document remembered earlier skips the dialog entirely.
			if (_alwaysContinueForDocumentPrimaryKeys.Contains(page.L1Id))
				return true;

			var cfg = MessageBox.Create(
				$"This page has already been treated.{Str.Nl2}Do you want to continue rotating?",
				DisplayName, "Always for this Document",
				"Yes, Continue", "No, Cancel",
				MessageBoxIcon.Question, MessageBoxButtonOrder.Flipped);

			var result = await CommandContext.NavigationService.CreateMessageDialog(cfg).ShowDialog();

			// Only Cancel stops the rotation; any other result continues. A Yes result also adds
			// the page's L1Id to the skip list.
			if (result == DialogResult.Cancel)
			{
				CommandContext.Messenger.Notify($"Canceled rotating {page.GetLabel()}.");
				return false;
			}

			if (result == DialogResult.Yes)
				_alwaysContinueForDocumentPrimaryKeys.Add(page.L1Id);

			return true;
		}

		/// <summary>
		/// Receives the current clockwise angle and returns the new one. media is null when called
		/// from UpdateObsidian.
		/// </summary>
		protected abstract float GetRotation(float currentDegreesClockwise, MediaDrawing media, IPresentationViewModel viewModel);
	}
}
