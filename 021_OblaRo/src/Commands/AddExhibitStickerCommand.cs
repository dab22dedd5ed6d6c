/*
 * Lets the user add, edit or remove exhibit stickers on the selected documents and their
 * descendants through a dialog. A common template is taken from the case settings or, when those
 * have no fields, from the first stored app-level template. One placement is built per document
 * from that document's existing sticker settings or from a clone of the common template. The
 * dialog result picks the path: Cancel stops, No removes stickers, and any other result saves the
 * edited settings to the case and stamps stickers. Afterwards the records shown before the dialog
 * are restored, by snapshot when the Obsidian feature is on or by re-showing the first viewer and
 * presentation media otherwise.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using OblaRo.Collections;
using OblaRo.Data;
using OblaRo.Drawing;
using OblaRo.Extensions;
using OblaRo.Models;
using OblaRo.Services;
using OblaRo.Settings;
using OblaRo.Threading;
using OblaRo.ViewModels;
using OblaRo.ViewModels.Presentation;

namespace OblaRo.Commands;

[ServiceRegistration(CreationPolicy.Singleton, typeof(IAddExhibitStickerCommand))]
public class AddExhibitStickerCommand : RecordCommandBase<IRecordCommandParameter>, IAddExhibitStickerCommand
{
	private readonly IImageStamper _stamper;
	private readonly OblaRo.Media.ITextMetricsProvider _textMetricsProvider;

	public AddExhibitStickerCommand(
		IImageStamper imageStamperService,
		OblaRo.Media.ITextMetricsProvider textMetricsProvider,
		ICommandContext commandContext)
		: base(commandContext)
	{
		DisplayName = "Add/Edit Exhibit Stickers";
		SearchHints = "label, tag, mark exhibit, sticker";
		IsLongRunning = true;
		_textMetricsProvider = textMetricsProvider;
		_stamper = imageStamperService;
	}

	protected override bool CanExecuteOverride(IRecordCommandParameter param, ICaseContext caseContext)
	{
		return true;
	}

	protected override async Task<CommandResult> ExecuteOverride(IRecordCommandParameter parameter, ICaseContext caseContext, IExecutionStatus status)
	{
		// Descendants are collected breadth-first, so parents come before their children; each
		// placement takes the current Placements count as its index.
		IReadOnlyArray<Document> docs = GetRecords<Document>(parameter, includeDescendants: true, breadthFirst: true);
		using ILifetimeScoped<IExhibitStickerViewModel> stickerViewLifetime = CommandContext.NavigationService.CreateScoped<IExhibitStickerViewModel>(caseContext);
		IExhibitStickerViewModel stickerViewModel = stickerViewLifetime.Value;

		ExhibitStickerSettings commonStickerSettings = new ExhibitStickerSettings();
		// An empty field list counts as no case template. The case settings are copied into both
		// the common template and the dialog's custom template so the two start out equal.
		if (caseContext.CaseProperties.Settings.ExhibitStickerSettings.Fields.Count > 0)
		{
			caseContext.CaseProperties.Settings.ExhibitStickerSettings.CopyTo(commonStickerSettings, true);
			caseContext.CaseProperties.Settings.ExhibitStickerSettings.CopyTo(stickerViewModel.CustomTemplateSettings, true);
		}
		else
		{
			// Use the last used template, if available
			ExhibitStickerSettings? lastLabelTemplate = CommandContext.AppSettings.ImageStamper.ExhibitStickerTemplates.FirstOrDefault()?.Value;

			if (lastLabelTemplate is not null)
			{
				lastLabelTemplate.CopyTo(commonStickerSettings, true);
				lastLabelTemplate.CopyTo(stickerViewModel.CustomTemplateSettings, true);
			}
		}

		bool anyStickers = false;
		bool anyNonPdfWithoutSticker = false;
		foreach (Document document in docs)
		{
			// True only when the L1 media is a Document that is not a PDF; a missing L1 media
			// gives false.
			bool isNonPdf = document.FindL1Media() is Document { IsPdf: false };
			var presetSettings = await _stamper.GetExhibitStickerSettings(document);
			ExhibitStickerSettings stickerSettings;
			if (presetSettings is not null)
			{
				anyStickers = true;
				stickerSettings = presetSettings;
			}
			else
			{
				if (isNonPdf)
					anyNonPdfWithoutSticker = true;

				// Each document without a sticker gets its own clone, so placements never share
				// the common settings instance.
				stickerSettings = (ExhibitStickerSettings)commonStickerSettings.Clone(true);
			}

			ExhibitStickerPlacement placement = new ExhibitStickerPlacement(document, stickerSettings, caseContext.CaseName, stickerViewModel.Placements.Count, _textMetricsProvider);
			stickerViewModel.Placements.Add(placement);
		}

		// Delete-all is offered only when at least one document already has a sticker and no
		// non-PDF document lacks one. For example, two PDFs with one stickered gives true, while a
		// stickered PDF plus an unstickered image gives false.
		stickerViewModel.CanDeleteAllStickers = anyStickers && !anyNonPdfWithoutSticker;
		// All apply-to-all toggles start cleared.
		stickerViewModel.AreFieldsApplyToAll = false;
		stickerViewModel.IsSelectedColorApplyToAll = false;
		stickerViewModel.IsStrokeThicknessApplyToAll = false;
		stickerViewModel.IsScaleApplyToAll = false;
		stickerViewModel.IsCornerRadiusApplyToAll = false;

		IPresentationContext presentation = CommandContext.NavigationService.Presentation;
		ShownRecordsSnapshot? preShowSnapshot = null;
		IMediaRecord? originalViewerRecord = null;
		IMediaRecord? originalPresentationRecord = null;
		// The capture happens before ShowDialog so the dialog's own display changes can be undone
		// afterwards.
		if (Globals.HasFeature_Obsidian)
		{
			preShowSnapshot = await ShownRecordsSnapshot.Capture(presentation, caseContext.Repository);
		}
		else
		{
			// Capture the original displayed records before the dialog to restore later.
			originalViewerRecord = presentation.ViewerContent.DescendantMediaDrawings.FirstOrDefault()?.RecordSet.ReferringRecord;
			originalPresentationRecord = presentation.PresentationContent.DescendantMediaDrawings.FirstOrDefault()?.RecordSet.ReferringRecord;
		}

		DialogResult result = await stickerViewModel.ShowDialog();
		if (result == DialogResult.Cancel)
		{
			// Restore original UI and canvas state on cancel.
			if (preShowSnapshot is not null)
				await preShowSnapshot.Restore(presentation, caseContext);
			return CommandResult.Cancelled;
		}

		ImageStamperSettings settings = CommandContext.AppSettings.ImageStamper;

		// No removes stickers from every placement, and the edited settings are not saved on this
		// path.
		if (result == DialogResult.No)
		{
			await RemoveStickers(stickerViewModel.Placements, settings, status);
		}
		else
		{
			// Persist sticker settings in case custom positions were altered.
			stickerViewModel.GetStickerSettings().CopyTo(caseContext.CaseProperties.Settings.ExhibitStickerSettings, false);
			// The case properties are written before stamping, so the saved settings stay in place
			// even if stamping later throws or is cancelled.
			await caseContext.Repository.Write(w => w.Save(caseContext.CaseProperties));

			await AddStickers(stickerViewModel.Placements, settings, status);
		}

		// Restore UI now that sticker operations completed. On cancel path we already returned.
		if (preShowSnapshot is not null)
		{
			await preShowSnapshot.Restore(presentation, caseContext);
		}
		else
		{
			if (originalViewerRecord is not null)
				await presentation.ViewerContent.ShowMedia(originalViewerRecord);
			if (originalPresentationRecord is not null)
				await presentation.PresentationContent.ShowMedia(originalPresentationRecord);
		}

		return CommandResult.Completed;
	}

	private Task AddStickers(IReadOnlyList<ExhibitStickerPlacement> stickers, ImageStamperSettings settings, IExecutionStatus status)
	{
		// Passes the whole list to the stamper in one call, along with the status for progress and
		// cancellation.
		return _stamper.AddExhibitStickers(stickers, settings, status);
	}

	private async Task RemoveStickers(IReadOnlyList<ExhibitStickerPlacement> stickers, ImageStamperSettings settings, IExecutionStatus status)
	{
		// Progress is split evenly, so 4 stickers add 0.25 each and reach 1.0 after the last. An
		// empty list makes this Infinity, but the loop then never adds it.
		float each = 1.0f / stickers.Count;
		foreach (ExhibitStickerPlacement sticker in stickers)
		{
			// Removals run one document at a time, each using the status's cancellation token.
			await _stamper.RemoveExhibitSticker(sticker.Document, settings, status.CancellationToken);
			status.PercentComplete += each;
		}
	}
}
