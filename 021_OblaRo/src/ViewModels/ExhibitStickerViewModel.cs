#pragma warning disable IDE0060

using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using OblaRo.Presentation.Composition;
using OblaRo.Graphics.Composition;
using OblaRo.Presentation.Commands;
using OblaRo.Presentation;
using OblaRo.Graphics;
using OblaRo.Graphics.Media;
using OblaRo.Graphics.Media.Prefetch;
using OblaRo.Data;
using OblaRo.Drawing;
using OblaRo.Drawing.Annotations;
using OblaRo.Drawing.Effects;
using OblaRo.Drawing.Shapes;
using OblaRo.IO;
using OblaRo.IO.Packaging;
using OblaRo.Services;
using OblaRo.Settings;
using OblaRo.Spatial;
using OblaRo.Models;
using OblaRo.Collections;
using OblaRo.Extensions;
using OblaRo.Graphics.Text;
using OblaRo.Media;

namespace OblaRo.ViewModels;

[ServiceRegistration(CreationPolicy.PerDependency, new[] { typeof(IExhibitStickerViewModel) })]
public class ExhibitStickerViewModel :
	CaseScopedDialogViewModel,
	IExhibitStickerViewModel
{
	// Invoked for every save and rename prompt rather than held as one dialog instance.
	private readonly Func<ITextPromptDialogViewModel> _promptModel;
	private readonly ITextMetricsProvider _textMetricsProvider;
	private readonly IPresentationComposer _composer;
	// Builds the sticker's composition visual on the HasFeature_Obsidian path; created per
	// instance from the injected text measurer.
	private readonly ExhibitStickerComposer _stickerComposer;
	// The composed preview page; the sticker visual is added to it when it is
	// attached to the host.
	private Graphics.Composition.Composition? _previewComposition;
	// Holds the temporary one-page PDFs written with stamps suppressed for the
	// composed preview.
	private TempFolder? _previewTempFolder;
	// Per-placement Id of the sticker visual inside the composition.
	private readonly Dictionary<ExhibitStickerPlacement, Id<Graphics.Visual>> _stickerVisualIds =
		new();
	// Set when the sticker could not be placed because the page had not been
	// measured yet; the next host state sync re-renders.
	private bool _stickerPlacementPending;
	// Suppressed page descriptor per document and suppression state; null when no
	// replacement is needed.
	private readonly Dictionary<(Document Document, bool RemovePdfAnnotations),
		MediaDescriptor?> _suppressedPages = new();
	// Either 0 or 1, changed only through Interlocked; 1 means a sync pass is already queued on
	// the main thread dispatcher, so further host state changes are dropped until that pass
	// starts.
	private int _hostSyncPending;

	// Sticker drawn at scale 1 for the template thumbnail; its settings, size and labels are
	// refilled on each RefreshPreview.
	public ExhibitSticker StickerThumbnail { get; } = new ExhibitSticker();
	// Sticker shown while dragging onto the page, drawn at the preview placement's largest scale
	// dimension.
	public ExhibitSticker StickerDragThumbnail { get; } = new ExhibitSticker();

	public ExhibitStickerViewModel(
		ICaseContext caseContext,
		Func<ITextPromptDialogViewModel> promptModel,
		IPresentationComposer composer,
		IImageStamperPreviewViewModel ispvm,
		ITextMetricsProvider textMetricsProvider,
		ITextMeasurer textMeasurer,
		IViewModelContext viewModelContext)
		: base(caseContext, viewModelContext)
	{
		_promptModel = promptModel;
		_textMetricsProvider = textMetricsProvider;
		_composer = composer;
		_stickerComposer = new ExhibitStickerComposer(textMeasurer);

		// The custom template is created once here and SortTemplates always keeps it as the last
		// entry of Templates; it holds whatever settings do not match a named template.
		DisplayName = "Add Exhibit Stickers";
		StamperPreviewModel = ispvm;
		CustomTemplate = Option.Create("Custom", new ExhibitStickerSettings());
	}

	// Returns a clone so callers can change it without touching any placement; it falls back from
	// the preview placement to the first placement, and to fresh defaults when Placements is
	// empty.
	public ExhibitStickerSettings GetStickerSettings()
	{
		return (ExhibitStickerSettings?)PreviewPlacement?.Settings.Clone()
			?? (ExhibitStickerSettings?)Placements.FirstOrDefault()?.Settings.Clone()
			?? new ExhibitStickerSettings();
	}

	// Imports sticker settings from a package the user picks. The case sticker settings are copied
	// into the case and the preview placement, and the named templates from the package's app
	// preferences are merged into Templates without duplicates. The selected template is then
	// matched to the preview settings. A failure in either half is collected and logged without
	// stopping the other half, and the finally block always refreshes the preview and releases the
	// held case context.
	public async Task Import()
	{
		ICaseContext? caseContext;
		ViewModelContext.Case.TryHold(out caseContext);

		try
		{
			var preview = PreviewPlacement;
			if (preview == null)
			{
				// The exception still passes through the finally block, so the preview is
				// refreshed and the case context released.
				throw new Exception("No preview placement is set.");
			}

			var initialFolder = caseContext.CasePaths.ExportsFolder;
			ViewModelContext.FileManager.EnsureFolder(initialFolder);

			var ofdResult = await NavigationService.ShowOpenFileDialog(
				new FileFilter("Settings Package", ["ocp"]),
				initialFolder,
				"Select Package to Import");

			if (ofdResult.Result)
			{
				// Only the first selected path is used.
				string packagePath = ofdResult.Paths[0];
				var errors = new List<Exception>();
				var serializer = new JsonSerializer();
				var packageFile = new PackageFile(packagePath, OblaRoContext.FileManager);
				using var pkg = await packageFile.ExtractToTempFolder();
				// Both paths stay empty when the manifest has no matching entry; File.ReadAllText
				// then throws on the empty path and that exception lands in errors.
				string caseSettingsPath = string.Empty;
				string preferencesPath = string.Empty;
				var manifest = pkg.LoadManifest();
				if (manifest != null)
				{
					foreach (var entry in manifest.Entries)
					{
						if (entry is AppSettingsEntry app)
						{
							// When the manifest holds several entries of one kind, the last one
							// wins.
							preferencesPath = Preferences.PreferencesViewModel.CombineWithinFolder(OblaRoContext.FileManager, pkg.Path, app.RelativePath);
						}
						else if (entry is CaseSettingsEntry cse)
						{
							caseSettingsPath = Preferences.PreferencesViewModel.CombineWithinFolder(OblaRoContext.FileManager, pkg.Path, cse.RelativePath);
						}
					}
				}

				try
				{
					var text = File.ReadAllText(caseSettingsPath);
					var dataValue = serializer.Deserialize(text);
					if (dataValue.TryCreateInstanceAs(typeof(CaseSettings), out var o) &&
						o is CaseSettings cs)
					{
						// The case copy is written and persisted first, then the preview placement
						// receives the same values so the preview shows what was imported.
						cs.ExhibitStickerSettings.CopyTo(
							CaseContext.CaseProperties.Settings.ExhibitStickerSettings, deepCopy: true);
						await caseContext.Repository.Write(r => r.Update(caseContext.CaseProperties));
						cs.ExhibitStickerSettings.CopyTo(preview.Settings, deepCopy: true);
					}
					else
					{
						throw new Exception("Invalid case settings.");
					}
				}
				catch (Exception ex)
				{
					errors.Add(ex);
				}

				try
				{
					var appSettings = XmlUtil.Load<OblaRo.Dto.Settings.AppSettingsDto>(preferencesPath);
					if (OblaRo.Dto.OptionDto.TryCreateEach<
						OblaRo.Dto.Settings.AnnotationSettingsDto, ExhibitStickerSettings>(
							appSettings.ImageStamperSettings.ExhibitStickerTemplates,
							out var settingsArray))
					{
						var newItems = new List<Option<ExhibitStickerSettings>>();
						foreach (var option in settingsArray)
						{
							// An imported template is skipped only when both its name and its
							// settings match an existing one; the same name with different
							// settings is added as a second entry.
							if (Templates.Any(t =>
								t?.Name == option.Name &&
								t.Value.IsEquivalent(option.Value)))
							{
								continue;
							}

							newItems.Add(option);
						}

						Templates.AddRange(newItems.ToReadOnly());
						SortTemplates();
						// App settings receive the whole imported array, including items that were
						// already present in Templates.
						AppSettings.ImageStamper.ExhibitStickerTemplates.SetOptions(settingsArray);
					}
				}
				catch (Exception ex)
				{
					errors.Add(ex);
				}

				// Picks the first template equal to the imported preview settings; when none
				// matches, those settings are copied into the custom template, which is selected
				// instead.
				var selectedTemplate = Templates.FirstOrDefault(
					t => t.Value.IsEquivalent(preview.Settings));
				if (selectedTemplate == null)
				{
					preview.Settings.CopyTo(CustomTemplateSettings, deepCopy: true);
					selectedTemplate = CustomTemplate;
				}

				SelectedTemplate = selectedTemplate;
				// The SelectedTemplate setter calls OnSelectedTemplateChanged only when the value
				// changes; this call makes it run even when the same template stays selected.
				OnSelectedTemplateChanged();
				if (errors.Count > 0)
				{
					// All collected errors are combined into one logged exception; Import itself
					// does not rethrow them.
					Log.Handle(
						errors.AsReadOnlyArray().ToException(),
						LogAspect.ViewModel | LogAspect.FileIO);
				}
			}
		}
		finally
		{
			await RefreshPreview();

			caseContext?.Dispose();
		}
	}

	// Writes the case settings, with the preview's sticker settings copied in, as JSON beside a
	// copy of the local preferences file. Both files are listed in a manifest with their sizes and
	// relative paths, and the package is saved where the user chose. The in-memory case settings
	// and the saved app templates are updated along the way.
	public async Task Export()
	{
		ICaseContext? caseContext;
		ViewModelContext.Case.TryHold(out caseContext);

		try
		{
			var preview = PreviewPlacement;
			if (preview == null)
			{
				throw new Exception("No preview placement is set.");
			}

			var manifest = new Manifest();
			string fileName = "OblaRo-Settings-" + DateTime.Now.ToString("yyyy-MM-dd-HHmm") + ".ocp";
			var path = Path.Combine(caseContext.CasePaths.ExportsFolder, fileName);
			var folder = Path.GetDirectoryName(path)!;
			ViewModelContext.FileManager.EnsureFolder(folder);
			var sfdResult = await NavigationService.ShowSaveFileDialog(
				new FileFilter("Settings Package", ["ocp"]),
				folderPath: folder,
				title: "Export Settings to Package");

			if (!sfdResult.Result)
			{
				return;
			}

			string folderPath = Path.GetDirectoryName(sfdResult.Paths[0])!;
			string name = Path.GetFileName(sfdResult.Paths[0]);
			// The package is saved to the path this call returns, not to the raw dialog path.
			var filePathResult = await OblaRoContext.FileManager.ConfirmOutputFilePath(
				folderPath, name, appendDate: false);
			string pkgPath = filePathResult.Path;

			using var pkg = new PackageExtract(OblaRoContext.FileManager);

			var serializer = new JsonSerializer();
			preview.Settings.CopyTo(
				caseContext.CaseProperties.Settings.ExhibitStickerSettings, deepCopy: true);
			// Import finds this file through its manifest entry, so the file name itself is not
			// relied on when reading.
			string caseSettingsPath = Path.Combine(pkg.SettingsPath, "case-paths.json");
			var json = serializer.Serialize(caseContext.CaseProperties.Settings);
			File.WriteAllText(caseSettingsPath, json);

			// The custom template is left out so only named templates are stored. The app settings
			// are saved before the preferences file is copied, so the copy contains these
			// templates.
			var templates = Templates
				.Where(x => x != CustomTemplate)
				.ToReadOnly();
			AppSettings.ImageStamper.ExhibitStickerTemplates.SetItems(templates);
			await OblaRoContext.AppSettings.Save();
			string prefPath = Path.Combine(pkg.SettingsPath, "preferences.xml");
			File.Copy(OblaRoContext.FileManager.Paths.LocalSettings, prefPath);

			// Sizes are read after the files are written, so the manifest records their final
			// lengths; each entry gets a new Guid.
			var info = new FileInfo(caseSettingsPath);
			string relativeCaseSettingsPath = Path.GetRelativePath(pkg.Path, caseSettingsPath);
			manifest.Entries.Add(new CaseSettingsEntry(Guid.NewGuid(), info.Length, relativeCaseSettingsPath));
			info = new FileInfo(prefPath);
			string relativePrefPath = Path.GetRelativePath(pkg.Path, prefPath);
			manifest.Entries.Add(new AppSettingsEntry(Guid.NewGuid(), info.Length, relativePrefPath));
			pkg.Save(pkgPath, manifest);
		}
		finally
		{
			caseContext?.Dispose();
		}
	}

	// After confirmation, replaces every template with the defaults sorted by name and appends the
	// custom template. It then selects the custom template, which runs OnSelectedTemplateChanged
	// when the selection changes.
	public async Task Reset()
	{
		var dialog = NavigationService.CreateMessageDialog();
		dialog.Title = "Reset Templates to Default";
		dialog.Message =
			"Are you sure you want to reset your sticker templates to the default templates?" + Str.Nl2 +
			"This will remove ALL your custom templates.";
		dialog.YesOkCaption = "Yes, Reset";
		dialog.IsNoOptionVisible = true;
		dialog.NoCaption = "No, Cancel";
		dialog.ButtonOrder = MessageBoxButtonOrder.NoCancelYes;
		var result = await dialog.ShowDialog();
		if (result != DialogResult.Yes)
		{
			return;
		}

		var options = ImageStamperSettings.DefaultStickers
			.OrderBy(o => o?.Name)
			.ToReadOnly();
		Templates.SetItems(options);
		Templates.Add(CustomTemplate);
		SortTemplates();
		SelectedTemplate = CustomTemplate;
	}

	// The PreviewPageNumber setter clamps the value and schedules a refresh; the guard avoids a
	// set that would only be clamped back.
	public void HandlePreviousPreviewPageClick()
	{
		if (HasPreviousPreviewPage)
		{
			PreviewPageNumber--;
		}
	}

	public void HandleNextPreviewPageClick()
	{
		if (HasNextPreviewPage)
		{
			PreviewPageNumber++;
		}
	}

	// Rebuilds every field view model around a clone of its field, numbered 1 to n, then appends
	// an empty field as n+1. For example, with two fields the new one gets LabelNumber 3. Because
	// of the clones, the view models stop sharing field objects with the placement settings until
	// OnFieldsChanged writes them back.
	public void AddField()
	{
		var clones = Fields.ToReadOnly();
		Fields.Clear();
		Fields.AddRange(clones
			.Select((f, i) => new ExhibitLabelFieldViewModel(f.Item.Clone(), this) { LabelNumber = (i + 1) })
			.ToReadOnly());
		Fields.Add(new ExhibitLabelFieldViewModel(
			new ExhibitLabelField(),
			this)
		{ LabelNumber = clones.Count + 1 });

		// Renumbers the fields, pushes them into the preview placement (or all placements) and
		// refreshes the preview.
		OnFieldsChanged();
	}

	public void RemoveSelectedField()
	{
		var selected = SelectedField;
		if (selected == null)
		{
			return;
		}

		// Removing the last field leaves Fields empty; ValidateYesResult warns about that before
		// saving.
		Fields.Remove(selected);
		OnFieldsChanged();
	}

	public void MoveSelectedUp()
	{
		var selected = SelectedField;
		if (selected == null)
		{
			return;
		}

		var indexOfSelected = Fields.IndexOf(selected);
		// An item already at index 0 is not shifted, but OnFieldsChanged still runs.
		if (indexOfSelected > 0)
		{
			// Shifts the selected index by -1; the move flags are raised again because the
			// selected item's position changed.
			Fields.ShiftItems(indexOfSelected.AsReadOnlyArrayOf(), -1);
			OnPropertyChanged(nameof(CanMoveSelectedUp));
			OnPropertyChanged(nameof(CanMoveSelectedDown));
		}

		OnFieldsChanged();
	}

	public void MoveSelectedDown()
	{
		var selected = SelectedField;
		if (selected == null)
		{
			return;
		}

		var indexOfSelected = Fields.IndexOf(selected);
		// An item already at the last index is not shifted, but OnFieldsChanged still runs.
		if (indexOfSelected < Fields.Count - 1)
		{
			Fields.ShiftItems(indexOfSelected.AsReadOnlyArrayOf(), 1);
			OnPropertyChanged(nameof(CanMoveSelectedUp));
			OnPropertyChanged(nameof(CanMoveSelectedDown));
		}

		OnFieldsChanged();
	}

	// Writes clones of the current fields into the preview settings before cloning those settings,
	// so the template captures the field list as edited. The clone is taken before the prompt
	// opens, so changes made while it is open are not included. Cancelling leaves the fields
	// already written into the preview settings.
	public async Task SaveNewTemplate()
	{
		var placement = PreviewPlacement;
		if (placement == null)
		{
			throw new Exception("No preview placement is set.");
		}

		var fields = Fields
			.Select(v => v.Item.Clone())
			.WhereNotNull()
			.ToReadOnly();
		placement.Settings.Fields.SetItems(fields);
		var current = (ExhibitStickerSettings)placement.Settings.Clone();
		var vm = _promptModel();
		vm.DisplayName = "Save New Template";
		vm.Prompt = "Enter a name for the new template:";
		vm.IsYesOptionVisible = true;
		vm.IsCancelOptionVisible = true;

		var dialogResult = await vm.ShowDialog();
		if (dialogResult != DialogResult.Yes)
		{
			return;
		}

		// The entered name is used as given; an existing name yields a second entry with that
		// name.
		var newOption = Option.Create(vm.Value, current);
		Templates.Add(newOption);
		SortTemplates();
		SelectedTemplate = newOption;
		OnFieldsChanged();
		RefreshPreviewThrottled();
	}

	// Re-creates the selected template under a new name, using the preview placement's current
	// settings rather than the old template's stored value. It then adds the new template, removes
	// the old one and selects the new one.
	public async Task RenameCurrentTemplate()
	{
		var placement = PreviewPlacement;
		if (placement == null)
		{
			throw new Exception("No preview placement is set.");
		}

		var current = (ExhibitStickerSettings)placement.Settings.Clone();
		if (current == null)
		{
			return;
		}

		var vm = _promptModel();
		vm.DisplayName = "Rename Template";
		vm.Prompt = "Enter a name for the new template:";
		vm.IsYesOptionVisible = true;
		// The prompt opens prefilled with the current template name.
		vm.Value = SelectedTemplate.Name;
		var dialogResult = await vm.ShowDialog();
		if (dialogResult != DialogResult.Yes)
		{
			return;
		}

		var newOption = Option.Create(vm.Value, current);
		Templates.Add(newOption);
		Templates.Remove(SelectedTemplate);
		SortTemplates();
		SelectedTemplate = newOption;
	}

	// After confirmation, removes the selected template and selects the custom template. If the
	// custom template itself was chosen, SortTemplates appends it again, so it stays in the list.
	public async Task DeleteSelectedTemplate()
	{
		var current = SelectedTemplate;
		if (current == null)
		{
			return;
		}

		var mb = MessageBox.QuestionWithCancel(buttonOrder: MessageBoxButtonOrder.NoCancelYes);

		mb.Title = "Delete Template";
		mb.Message =
			"Are you sure you want to delete this template?" + Str.Nl2 +
			current.Name;
		mb.YesOkCaption = "Yes";
		mb.CancelCaption = "No";

		var mbResult = await NavigationService.ShowMessageDialog(mb);
		if (mbResult != DialogResult.Yes)
		{
			return;
		}

		Templates.Remove(current);
		SortTemplates();
		SelectedTemplate = CustomTemplate;
	}

	// Many calls in quick succession fold into a single RefreshPreview through
	// Notifier.InvokeThrottled.
	public void RefreshPreviewThrottled()
	{
		Notifier.InvokeThrottled(RefreshPreview, 10);
	}

	// Shows the placement for the current page and brings every sticker view up to date. A new
	// placement reloads its page, with the suppression setting applied first, either as composed
	// content or as classic media. The method then recomputes the drag-thumbnail size, refills the
	// page sticker and both thumbnails, hooks shape changes for a placed sticker, attaches the
	// composed preview where used, and finally marks the preview loaded.
	public async Task RefreshPreview()
	{
		var placements = Placements;
		if (placements.Count == 0)
		{
			return;
		}

		// The page number is turned into a clamped zero-based index: with three placements, page 0
		// gives index 0 and page 5 gives index 2.
		int index = (PreviewPageNumber - 1)
			.Constrain(0, placements.Count - 1);
		var p = placements[index];
		var template = SelectedTemplate?.Value;
		// The check is by reference against the custom template. When a named template is selected
		// and the placement has drifted from it, the placement's fields and settings go into the
		// custom template. That template is then selected without the callback, so the named
		// template is not copied back over the edits.
		if (!ReferenceEquals(template, CustomTemplate.Value) &&
			!p.Settings.IsEquivalent(SelectedTemplate?.Value, true))
		{
			var fields = Fields
				.Select(v => v.Item)
				.WhereNotNull()
				.ToReadOnly();
			p.Settings.Fields.SetItems(fields);
			p.Settings.CopyTo(CustomTemplateSettings, deepCopy: true);
			SetSelectedTemplateInternal(CustomTemplate, invokeCallback: false);
		}

		// The page is reloaded only when the preview placement changes; the RemovePdfAnnotations
		// setter clears PreviewPlacement to force this.
		if (!ReferenceEquals(PreviewPlacement, p))
		{
			PreviewPlacement = p;
			StamperPreviewModel.CanvasContext.Settings.ToolSettings.Tool = PresentationTool.Select;
			// Passes "*" when RemovePdfAnnotations is set and the sticker stamp name otherwise;
			// TryCreateSuppressedPageDescriptor passes the same two strings to WritePage.
			StamperPreviewModel.CanvasContext.Settings.SuppressPdfAnnotations =
				RemovePdfAnnotations ? "*" : "OblaRoSticker";
			UpdateOptions(p);
			SetStickerSettings(p.Sticker, p.Settings, p.Settings.Scale.LargestDimension);

			var absoluteFilePath = p.Document.GetAbsoluteFilePath();
			// The suppression setting is assigned above, before the document's file is unloaded
			// and the page is shown again.
			await StamperPreviewModel.CanvasContext.MediaContext.UnloadMedia(absoluteFilePath);

			if (Globals.HasFeature_Obsidian)
			{
				_previewComposition = await ComposePreviewPage(p);
			}
			else
			{
				await StamperPreviewModel.Content.ShowMedia(p.Document);
			}
		}

		// On Obsidian the page is composed rather than shown through Content, so only
		// the classic path reads its media drawing back; Obsidian maps the sticker size
		// through the composed layout instead (see UpdateStickerDragThumbnailSize).
		MediaDrawing? media = null;
		// Read only in the classic branch, where it is assigned before use.
		ITransform screenTransform = null!;
		if (!Globals.HasFeature_Obsidian)
		{
			media = StamperPreviewModel.Content.DescendantMediaDrawings.FirstOrDefault();
			if (media == null)
			{
				// Without a media drawing there is nothing to size against or attach to, so the
				// loaded flags are left as they were.
				return;
			}

			screenTransform = media.Transforms.ToScreen(StamperPreviewModel);
		}

		// The selected template's size wins over the placement's. For example, a size of 200 by
		// 100 with ScaleFactor 1.5 gives 300 by 150 page units before mapping to the screen.
		var baseSize = template?.Size ?? p.Settings.Size;
		var stickerPageSize = baseSize * ScaleFactor;
		if (Globals.HasFeature_Obsidian)
		{
			UpdateStickerDragThumbnailSize(stickerPageSize);
		}
		else
		{
			StickerDragThumbnailSize = screenTransform.Transform(stickerPageSize);
		}

		// The thumbnail keeps the unscaled size.
		StickerThumbnailSize = baseSize;
		UpdateStickerText(p.Sticker, p.Settings, ScaleFactor, p.Document);

		// Thumbnail preview
		SetStickerSettings(StickerThumbnail, p.Settings, scale: 1);
		SetStickerSize(StickerThumbnail, baseSize, 1);
		UpdateStickerText(StickerThumbnail, p.Settings, 1, p.Document);

		// Drag thumbnail preview
		var dragScale = p.Settings.Scale.LargestDimension;
		SetStickerSettings(StickerDragThumbnail, p.Settings, dragScale);
		SetStickerSize(StickerDragThumbnail, baseSize, dragScale);
		UpdateStickerText(StickerDragThumbnail, p.Settings, dragScale, p.Document);

		// ReferencePoint None marks an unplaced sticker, as ValidateYesResult also treats it. The
		// handler is removed before it is added, so repeated refreshes never subscribe it twice.
		if (p.Settings.ReferencePoint != AnchorPoint.None)
		{
			p.Sticker.ShapeChanged -= Sticker_ShapeChanged;
			p.Sticker.ShapeChanged += Sticker_ShapeChanged;
			if (!Globals.HasFeature_Obsidian)
			{
				// On Obsidian the sticker is added as a composition visual instead
				// (see WithStickerVisual).
				EnsureStickerPosition(p.Sticker, p.Settings, media!.Shape.Bounds);
				media.Children.Add(p.Sticker);
			}
		}
		
		if (Globals.HasFeature_Obsidian)
		{
			AttachPreview(p);
		}

		RefreshThumbnail();
		IsPreviewInitialized = true;
		IsPreviewLoaded = true;
	}

	// Uses a longer throttle than RefreshPreviewThrottled (100 against 10) for the thumbnail
	// notifications.
	private void RefreshThumbnailThrottled()
	{
		Notifier.InvokeThrottled(RefreshThumbnail, 100);
	}

	// The same sticker instances are mutated in place, so these notifications make bindings read
	// them again; the custom template's value change is raised too.
	private void RefreshThumbnail()
	{
		OnPropertyChanged(nameof(StickerThumbnail));
		OnPropertyChanged(nameof(StickerDragThumbnail));
		CustomTemplate?.RaiseValuePropertyChanged();
	}

	// Composes the document's page and, when a suppressed copy of the page is needed, swaps it
	// into pane 0. If TryApply fails, the unmodified composition is kept.
	private async Task<Graphics.Composition.Composition> ComposePreviewPage(ExhibitStickerPlacement p) {
		var composition = await _composer.Compose(p.Document, CaseContext.Repository);
		var suppressedPage = await TryCreateSuppressedPageDescriptor(p);
		if (suppressedPage != null &&
			_composer.TryApply(composition, new SetPaneContentCommand(0, suppressedPage),
				out var applied))
		{
			composition = applied;
		}

		// The preview page is displayed alone: it has no prefetch neighbours or
		// navigation targets.
		return composition with
		{
			NavigationHints = NavigationHints.Empty,
			PrefetchHints = System.Collections.Immutable.ImmutableArray<PrefetchHint>.Empty
		};
	}

	// Obsidian composes the sticker placement locally, which cannot honour a
	// suppressed PDF tag, so a page with the suppressed stamp is materialised as a
	// one-page temporary PDF. Returns null when no replacement is needed.
	private async Task<MediaDescriptor?> TryCreateSuppressedPageDescriptor(ExhibitStickerPlacement placement)
	{
		// The key includes RemovePdfAnnotations, so each setting has its own entry. A null result
		// is cached too, so an unneeded or failed page is not retried until CleanUpSuppressedPages
		// clears the cache.
		var key = (placement.Document, RemovePdfAnnotations);
		if (_suppressedPages.TryGetValue(key, out var cached))
		{
			return cached;
		}

		MediaDescriptor? descriptor = null;
		try
		{
			// Only the document's first child page is considered.
			var page = (await placement.Document.GetChildren(CaseContext.Repository)).FirstOrDefault();
			if (page is { } p &&
				StamperPreviewModel.CanvasContext.MediaContext.MediaProvider
					.GetStampableFile(p) is IEditablePdfPage pdfPage &&
				(RemovePdfAnnotations || pdfPage.HasStamp("OblaRoSticker")))
			{
				// The temp folder is created on first need and shared by every suppressed page
				// until cleanup.
				_previewTempFolder ??= new TempFolder(OblaRoContext.FileManager);
				var tempPath = _previewTempFolder.GetFirstAvailableFilePath("preview.pdf");
				// FileMode.CreateNew fails instead of overwriting if the path already exists.
				using (var fs = new FileStream(tempPath, FileMode.CreateNew, FileAccess.Write))
				{
					pdfPage.WritePage(fs, RemovePdfAnnotations ? "*" : "OblaRoSticker");
				}

				// An image descriptor keeps its other properties with the path and page pointed at
				// the single page of the temp file; any other descriptor is replaced by a plain
				// image descriptor.
				var rebased = p.ToDescriptor() as MediaDescriptor.Image;
				descriptor = rebased is not null
					? rebased with { Path = tempPath, PageNumber = 1 }
					: new MediaDescriptor.Image(tempPath, 1);
			}
		}
		catch (Exception exception)
		{
			// The error is logged and the null descriptor is cached below.
			Log.Handle(exception);
		}

		_suppressedPages[key] = descriptor;
		return descriptor;
	}

	// Publishes the composed page to the live host, with the sticker added as a
	// composition visual (see WithStickerVisual).
	private void AttachPreview(ExhibitStickerPlacement p) {
		var composition = _previewComposition;
		if (composition == null) {
			return;
		}

		StamperPreviewModel.ContentHost.Attach(WithStickerVisual(composition, p));
	}

	// Detaches the composition first, then waits for the render loop to stop.
	private async Task DetachPreviewHost() {
		var host = StamperPreviewModel.ContentHost;
		host.Detach();
		await host.StopRenderLoop();
	}

	// Returns the composition unchanged for an unplaced sticker or a page without a media visual.
	// Bounds from an existing sticker visual are pulled back first, so a drag or resize made in
	// the host is not overwritten by older shape bounds. The placement's visual Id is created once
	// and reused on later rebuilds, and the visual is added under the media visual.
	private Graphics.Composition.Composition WithStickerVisual(Graphics.Composition.Composition composition, ExhibitStickerPlacement p) {
		if (p.Settings.ReferencePoint == AnchorPoint.None) {
			return composition;
		}

		var mediaVisual = composition.Root.FindFirstVisual(v => v.IsMedia());
		if (mediaVisual == null) {
			return composition;
		}

		TryPullStickerBounds(p, out _);

		// A fresh page has no position yet: place it once the media layout has been
		// measured, then re-render with the final bounds.
		if (!HasValidPosition(p.Sticker)) {
			if (!TryGetPageBounds(mediaVisual.Key, out var pageBounds)) {
				// SyncPreviewFromHostState sees this flag after the next host state change and
				// schedules a refresh.
				_stickerPlacementPending = true;
				return composition;
			}

			EnsureStickerPosition(p.Sticker, p.Settings, pageBounds);
		}

		if (!_stickerVisualIds.TryGetValue(p, out var id)) {
			_stickerVisualIds[p] = id = Id<Graphics.Visual>.NextId();
		}

		var visual = _stickerComposer.Build(id, p.Sticker);
		return _composer.TryApply(composition, new AddVisualCommand(visual, mediaVisual.Id), out var added)
			? added
			: composition;
	}

	// Local bounds of the measured media layout, used as the parent bounds for
	// anchoring the sticker; false until the page has been measured.
	private bool TryGetPageBounds(SemanticKey mediaKey, out Extent pageBounds) {
		pageBounds = default;
		var frame = StamperPreviewModel.ContentHost.State.Frame;
		var mediaVisual = frame.Root.FindFirstVisual(v => v.IsMedia());
		if (mediaVisual == null || mediaVisual.Key != mediaKey) {
			return false;
		}

		var layout = frame.GetLayout(mediaVisual.Id, out var hasLayout);
		if (!hasLayout || layout.LocalBounds.IsEmpty) {
			return false;
		}

		pageBounds = layout.LocalBounds;
		return true;
	}

	// Maps the sticker's page size through the composed media layout to the size of
	// the drag thumbnail on screen.
	private void UpdateStickerDragThumbnailSize(Size stickerPageSize) {
		var host = StamperPreviewModel.ContentHost;
		var mediaVisual = host.State.Frame.Root.FindFirstVisual(v => v.IsMedia());
		if (mediaVisual == null) {
			return;
		}

		// When mapping fails, the previous drag-thumbnail size is kept.
		if (HostCoordinates.TryMapLocalSizeToElement(host,
			StamperPreviewModel.ElementSize,
			stickerPageSize, mediaVisual.Id,
			out var size)) {
			StickerDragThumbnailSize = size;
		}
	}

	// Pulls the sticker's current bounds back out of the composed sticker visual into
	// the annotation's shape. Does nothing when no sticker visual has been composed.
	private bool TryPullStickerBounds(ExhibitStickerPlacement placement, out bool sizeChanged) {
		sizeChanged = false;

		if (!_stickerVisualIds.TryGetValue(placement, out var visualId)) {
			return false;
		}

		var visual = StamperPreviewModel.ContentHost.State.Composition.Root.FindVisual(visualId);
		if (visual == null) {
			return false;
		}

		var bounds = visual.Geometry.Bounds;
		if (bounds.IsEmpty || bounds.IsEquivalent(placement.Sticker.Shape.Bounds)) {
			return false;
		}

		var size = bounds.Size;
		sizeChanged = !size.IsEquivalent(placement.Sticker.Shape.Bounds.Size);

		SetStickerBounds(placement.Sticker, bounds);
		return true;
	}

	private void ContentHost_StateChanged(object? sender, EventArgs e) {
		// Coalesce bursts of state changes into a single sync pass.
		if (Interlocked.CompareExchange(ref _hostSyncPending, 1, 0) != 0) {
			return;
		}

		StamperPreviewModel.CanvasContext.MediaContext.MainThreadDispatcher
			.InvokeAsync(() => {
				// The flag is cleared before syncing, so a state change raised during the sync
				// queues another pass.
				Interlocked.Exchange(ref _hostSyncPending, 0);
				SyncPreviewFromHostState();
			})
			.HandleFaulted();
	}

	// Reconciles the view model with what the host actually has live: measured sizes
	// from the composition, sticker bounds pulled back from the composed sticker
	// visual, and any placement that was waiting on measured geometry retried once
	// the page has been measured.
	private void SyncPreviewFromHostState() {
		var placement = PreviewPlacement;
		if (placement == null) {
			return;
		}

		// The same size formula RefreshPreview uses for the drag thumbnail.
		var stickerPageSize = (SelectedTemplate?.Value?.Size ?? placement.Settings.Size) * ScaleFactor;
		UpdateStickerDragThumbnailSize(stickerPageSize);

		SyncStickerFromComposition(placement);

		if (_stickerPlacementPending) {
			// Cleared before the refresh, so only one retry is queued for each pending placement.
			_stickerPlacementPending = false;
			RefreshPreviewThrottled();
		}
	}

	private void SyncStickerFromComposition(ExhibitStickerPlacement preview) {
		// A move only updates the shape bounds; a resize also schedules a refresh.
		if (TryPullStickerBounds(preview, out var sizeChanged) && sizeChanged) {
			RefreshPreviewThrottled();
		}
	}

	// Checks run in order. An unplaced sticker blocks saving; an empty field list or blank
	// custom-text labels only ask whether to continue.
	protected override async Task<bool> ValidateYesResult()
	{
		if (Placements.Any(p => p.Settings.ReferencePoint == AnchorPoint.None))
		{
			var notPlaced = MessageBox.Warning();
			notPlaced.Title = "Error";
			notPlaced.Message = "The sticker must be placed on the page." + Str.Nl2 +
				"Drag the sticker preview into position on the page to place it before saving.";
    
			await NavigationService.ShowMessageDialog(notPlaced);
			return false;
		}

		if (Fields.IsEmpty)
		{
			var emptyContent = MessageBox.WarningWithCancel();
			emptyContent.Title = "Add Exhibit Stickers";
			emptyContent.Message =
				"The sticker has no content. You can add content using the +Add button, or selecting a sticker template from the drop-down list." + Str.Nl2 +
				"If you continue with no content, the sticker will be blank." + Str.Nl2 +
				"Would you like to continue?";
			emptyContent.YesOkCaption = "Yes, Continue";
			emptyContent.CancelCaption = "No, Go Back";
			if (await NavigationService.ShowMessageDialog(emptyContent) != DialogResult.Yes)
			{
				return false;
			}
		}

		// Only CustomText fields count, and text made only of whitespace counts as blank.
		if (Fields.Any(f => f.Item.Content == ExhibitLabelContent.CustomText &&
			string.IsNullOrWhiteSpace(f.Item.CustomText)))
		{
			var blankLabels = MessageBox.WarningWithCancel();
			blankLabels.Message =
				"Some custom text labels are blank and will only show empty space." + Str.Nl2 +
				"Would you like to continue?";
			blankLabels.Title = "Add Exhibit Stickers";
			blankLabels.YesOkCaption = "Yes, Continue";
			blankLabels.CancelCaption = "No, Go Back";
			if (await NavigationService.ShowMessageDialog(blankLabels) != DialogResult.Yes)
			{
				return false;
			}
		}

		return true;
	}

	protected override async Task<bool> ValidateNoResult()
	{
		var confirmRemoval = MessageBox.WarningWithCancel();
		confirmRemoval.Title = "Delete Exhibit Stickers";
		// For example, one placement gives "this document" and three give "these 3 documents".
		string pagesText = Placements.Count == 1 ? "this document" : $"these {Placements.Count} documents";
		confirmRemoval.Message =
			$"Are you sure you want to remove all OblaRo exhibit stickers from {pagesText}?" + Str.Nl2 +
			"This will remove the stickers from the PDF files, and cannot be undone." + Str.Nl2 +
			"Would you like to continue?";
		confirmRemoval.YesOkCaption = "Yes, Continue";
		confirmRemoval.CancelCaption = "No, Go Back";
		if (await NavigationService.ShowMessageDialog(confirmRemoval) != DialogResult.Yes)
		{
			// Canceled
			return false;
		}

		return true;
	}

	// Tears the preview down before the base handling, then stores the backup and
	// annotation-removal choices in app settings.
	protected override async Task OnNoResult() {
		if (Globals.HasFeature_Obsidian) {
			await DetachPreviewHost();
		}
		else {
			await StamperPreviewModel.Content.ShowBlankCanvas();
		}

		await base.OnNoResult();
		AppSettings.ImageStamper.CreateBackupBeforeStamping = CreateBackup;
		AppSettings.ImageStamper.RemovePdfAnnotations = RemovePdfAnnotations;
	}

	protected override async Task OnYesResult() {
		if (Globals.HasFeature_Obsidian) {
			// Pull the sticker's CURRENT geometry out BEFORE tearing the preview down, so
			// the settings (and therefore the saved annotation) reflect any drag/resize
			// without a render pass having to run first.
			var placement = PreviewPlacement;
			if (placement != null) {
				TryPullStickerBounds(placement, out _);
			}

			await DetachPreviewHost();
		}
		else {
			await StamperPreviewModel.Content.ShowBlankCanvas();
		}

		await base.OnYesResult();
		AppSettings.ImageStamper.CreateBackupBeforeStamping = CreateBackup;
		AppSettings.ImageStamper.RemovePdfAnnotations = RemovePdfAnnotations;
		// Converts each placed sticker's position into a top-left offset, so the saved setting no
		// longer depends on the anchor chosen at drop time.
		foreach (var p in Placements) {
			if (HasValidPosition(p.Sticker)) {
				p.Settings.Offset = p.Sticker.Shape.Bounds.TopLeft.ToVector();
				p.Settings.ReferencePoint = AnchorPoint.TopLeft;
			}

			// Runs for unplaced stickers too. The size is stored unscaled: bounds of 300 by 150 at
			// scale 1.5 give 200 by 100.
			p.Settings.Size = p.Sticker.Shape.Bounds.Size / p.Settings.Scale;

			UpdateStickerText(
				p.Sticker,
				p.Settings,
				p.Settings.Scale.LargestDimension,
				p.Document);
		}
	}

	// Labels receive the placement's index in Placements and the case name. GetPlacement fails
	// through Guard when the document is not in Placements.
	protected void UpdateStickerText(
		ExhibitSticker sticker,
		ExhibitStickerSettings settings,
		float scale,
		Document doc)
	{
		GetPlacement(doc, out var index);
		var media = StamperPreviewModel.CanvasContext.MediaProvider;
		sticker.FillLabels(index, doc, CaseName, scale, settings.Fields, media);
	}

	// Requires at least one placement. It loads the templates with the custom template last and
	// matches the first placement's settings to a template. It then hooks drag-drop (and host
	// state changes on the HasFeature_Obsidian path), seeds the thumbnail, page count and saved
	// options, and starts the first refresh.
	protected override void OnViewAppeared()
	{
		base.OnViewAppeared();
		if (Placements.Count == 0)
		{
			Guard.ThrowUnexpected(nameof(OnViewAppeared));
		}

		var options = AppSettings.ImageStamper.ExhibitStickerTemplates.ReadOnly
			.OrderBy(o => o?.Name)
			.ToReadOnly();
		// Ordered here by the default string comparer; later SortTemplates calls order
		// case-insensitively by ordinal.
		Templates.SetItems(options);
		Templates.Add(CustomTemplate);

		var placement = Placements[0];
		// The custom template is seeded with the first placement's settings, so it always matches.
		// Because it sits last, an equal named template is found first, and otherwise the custom
		// template is returned.
		placement.Settings.CopyTo(CustomTemplateSettings, deepCopy: true);
		var selectedTemplate = Templates.FirstOrDefault(
			t => placement.Settings.IsEquivalent(t.Value));
		selectedTemplate ??= CustomTemplate;
		// Selected without the callback, so the template is not copied back over the placement's
		// settings.
		SetSelectedTemplateInternal(selectedTemplate, invokeCallback: false);
		UpdateOptions(placement);

		StamperPreviewModel.DragDropListener.Dropped += DragDropListener_Dropped;
		StamperPreviewModel.DragDropListener.DragOver += DragDropListener_DragOver;
		if (Globals.HasFeature_Obsidian) {
			StamperPreviewModel.ContentHost.StateChanged += ContentHost_StateChanged;
		}

		// Does nothing while PreviewPlacement is still unset, which RefreshPreview does later.
		OnAreFieldsApplyToAllChanged();
		placement.Settings
			.CreateSticker(_textMetricsProvider)
			.CopyTo(StickerThumbnail, deepCopy: true);
		// The page count is set first because the page number setter clamps to it.
		PreviewPageCount = Placements.Count;
		PreviewPageNumber = 1;
		RemovePdfAnnotations = AppSettings.ImageStamper.RemovePdfAnnotations;
		CreateBackup = AppSettings.ImageStamper.CreateBackupBeforeStamping;
		RefreshPreview().HandleFaulted();
	}

	protected override void OnViewDisappeared()
	{
		// Stores only the named templates, before the base handling and the event unhooking.
		var options = Templates
			.Where(x => x != CustomTemplate)
			.ToReadOnly();
		AppSettings.ImageStamper.ExhibitStickerTemplates.SetItems(options);

		base.OnViewDisappeared();
		StamperPreviewModel.DragDropListener.Dropped -= DragDropListener_Dropped;
		StamperPreviewModel.DragDropListener.DragOver -= DragDropListener_DragOver;
		if (Globals.HasFeature_Obsidian) {
			StamperPreviewModel.ContentHost.StateChanged -= ContentHost_StateChanged;
		}

		// The sticker visuals live in the page composition being dropped, so clear the
		// composition, the suppressed pages and the per-placement visual ids.
		_previewComposition = null;
		CleanUpSuppressedPages();
		_stickerVisualIds.Clear();

		StamperPreviewModel.CanvasContext.MediaProvider.ClearCache();
	}

	// Unloads the temporary suppressed pages and deletes their temp folder in the
	// background.
	private void CleanUpSuppressedPages()
	{
		var tempFolder = _previewTempFolder;
		_previewTempFolder = null;
		var tempPaths = _suppressedPages.Values
			.WhereNotNull()
			.Select(d => d.Path)
			.ToReadOnly();
		_suppressedPages.Clear();
		if (tempFolder == null)
		{
			return;
		}

		var context = StamperPreviewModel.CanvasContext.MediaContext.BindingContext_Obsidian;
		Task.Run(async () =>
		{
			foreach (var path in tempPaths)
			{
				// Retry up to four times while UnloadMedia still returns a positive count.
				for (int attempt = 0; attempt < 4 && await context.UnloadMedia(path) > 0; attempt++)
				{
				}
			}

			tempFolder.Dispose();
		}).HandleFaulted();
	}

	// Copies the selected template over the preview settings, replacing any edits, and reloads the
	// option controls from them. It then resizes and relabels the page sticker at the template's
	// scale and refreshes the preview. Nothing happens when no template is selected.
	protected void OnSelectedTemplateChanged()
	{
		var template = SelectedTemplate?.Value;
		if (template == null)
		{
			return;
		}

		SetStickerSize(StickerThumbnail, template.Size, scale: 1);
		var placement = PreviewPlacement;
		if (placement != null)
		{
			template.CopyTo(placement.Settings, deepCopy: true);
			UpdateOptions(placement);
			SetStickerSize(placement.Sticker, template.Size, template.Scale.LargestDimension);
			UpdateStickerText(placement.Sticker, placement.Settings, template.Scale.LargestDimension, placement.Document);
		}

		RefreshPreview().HandleFaulted();
	}

	// Numbers the fields 1 to n in list order. With apply-to-all, every placement gets the same
	// field objects; otherwise only the preview placement is updated.
	public void OnFieldsChanged()
	{
		int i = 1;
		foreach (var f in Fields)
		{
			f.LabelNumber = i++;
		}

		var items = Fields.ToItems();
		if (AreFieldsApplyToAll)
		{
			foreach (var p in Placements)
			{
				p.Settings.Fields.SetItems(items.AsReadOnlyArray());
			}
		}
		else
		{
			var placement = PreviewPlacement;
			placement?.Settings.Fields.SetItems(items.AsReadOnlyArray());
		}

		RefreshPreview().HandleFaulted();
	}

	// Assigning these properties runs their setters, which write back into the preview settings
	// and into the custom template when it is selected. The placement's own sticker is passed as
	// the scale exception so it is not resized a second time.
	protected void UpdateOptions(ExhibitStickerPlacement placement)
	{
		StrokeThickness = placement.Settings.StrokeThickness;
		CornerRadius = placement.Settings.RoundedCornerRadius.LargestDimension;
		SelectedColor = placement.Settings.FillColor;
		SetScaleFactorInternal(placement.Settings.Scale.LargestDimension, placement.Sticker);
		SetFields(placement.Settings.Fields);
	}

	// Orders named templates by name, case-insensitively by ordinal, and keeps the custom template
	// last exactly once; for example "beta" and "Alpha" become "Alpha", "beta", then the custom
	// template.
	private void SortTemplates()
	{
		var copy = Templates
			.Where(x => x != CustomTemplate)
			.OrderBy(p => p?.Name, StringComparer.OrdinalIgnoreCase)
			.Append(CustomTemplate)
			.ToReadOnly();
		Templates.SetItems(copy);
	}

	// Accepts any drag over the preview as a copy and marks the event handled.
	private void DragDropListener_DragOver(object? sender, DragDropEventArgs e) {
		e.DragDrop.Message = "Place Sticker";
		e.DragDrop.Operation = DragDropOperation.Copy;
		e.IsHandled = true;
	}

	// Reacts only to drags carrying this kind of view model. The classic path maps the drop point
	// and drag-thumbnail size into page space, anchors the point to the page and centres the
	// sticker on it. For a 100 by 50 sticker dropped at page point (300, 400), the top-left
	// becomes (250, 375) and the anchored offset moves by (50, 25) as well.
	private void DragDropListener_Dropped(object? sender, DragDropEventArgs e) {
		if (e.DragDrop.Dragging.OfType<IExhibitStickerViewModel>().FirstOrDefault() == null) {
			return;
		}

		var preview = PreviewPlacement;
		if (preview == null) {
			return;
		}

		if (Globals.HasFeature_Obsidian) {
			HandleDropped_Obsidian(preview, e.DragDrop.Point);
			return;
		}

		var point = e.DragDrop.Point;
		var c = StamperPreviewModel.Content.DescendantMediaDrawings.FirstOrDefault();
		if (c == null) {
			return;
		}

		// The PDF page-space sticker drawing
		var pdfPageExtents = c.Shape.Bounds;
		var screenTransform = c.Transforms.ToScreen(StamperPreviewModel);
		var pdfPagePoint = screenTransform.Inverse.Transform(point);
		var pdfPageStickerSize = screenTransform.Inverse.Transform(StickerDragThumbnailSize);
		// Anchor the dropped point to the page - see ExhibitStickerDropPlacement.
		ExhibitStickerDropPlacement.GetAnchoredOffset(pdfPagePoint, c.Shape.Bounds, out var offset,
			out var refPoint);

		// Center the sticker on the drop point.
		var halfStickerPagePoint = pdfPageStickerSize.ToVector() / 2f;
		offset -= halfStickerPagePoint;
		pdfPagePoint -= halfStickerPagePoint;
		preview.Sticker.SetPosition(offset, refPoint, pdfPageExtents);
		preview.Settings.Offset = offset;
		preview.Settings.ReferencePoint = refPoint;
		SetStickerBounds(preview.Sticker, new Extent(pdfPagePoint, pdfPageStickerSize));

		// Unplaced stickers take the preview's placement; all others get the new size at
		// an unset position.
		foreach (var p in Placements.Where(i => i != preview)) {
			if (p.Settings.ReferencePoint == AnchorPoint.None) {
				p.Settings.Offset = offset;
				p.Settings.ReferencePoint = refPoint;
				preview.Settings.CopyTo(p.Settings, deepCopy: true);
			}

			SetStickerBounds(p.Sticker, new Extent(-1, -1, pdfPageStickerSize.Width, pdfPageStickerSize.Height));
		}

		RefreshPreview().HandleFaulted();
	}

	// Needs a measured media layout. TryPlace maps the drop point through the element size, render
	// resolution, target-to-surface offset and surface transform, and a false result ignores the
	// drop; the rest mirrors the classic drop handler.
	private void HandleDropped_Obsidian(ExhibitStickerPlacement preview, Point dropPoint) {
		var host = StamperPreviewModel.ContentHost;
		var frame = host.State.Frame;
		var mediaVisual = frame.Root.FindFirstVisual(v => v.IsMedia());
		if (mediaVisual == null) {
			return;
		}

		var layout = frame.GetLayout(mediaVisual.Id, out var hasLayout);
		if (!hasLayout || layout.LocalBounds.IsEmpty) {
			return;
		}

		var pageBounds = layout.LocalBounds;
		// Uses the unscaled thumbnail size times ScaleFactor rather than the drag-thumbnail size.
		var stickerPageSize = StickerThumbnailSize * ScaleFactor;
		if (!ExhibitStickerDropPlacement.TryPlace(
			dropPoint,
			StamperPreviewModel.ElementSize,
			host.RenderTarget.Resolution,
			HostCoordinates.GetTargetToSurfaceOffset(host),
			layout.SurfaceTransform,
			pageBounds,
			stickerPageSize,
			out var placement)) {
			return;
		}

		var offset = placement.Offset;
		var refPoint = placement.ReferencePoint;
		preview.Sticker.SetPosition(offset, refPoint, pageBounds);
		preview.Settings.Offset = offset;
		preview.Settings.ReferencePoint = refPoint;
		SetStickerBounds(preview.Sticker, placement.Bounds);

		foreach (var p in Placements.Where(i => i != preview)) {
			if (p.Settings.ReferencePoint == AnchorPoint.None) {
				p.Settings.Offset = offset;
				p.Settings.ReferencePoint = refPoint;
				preview.Settings.CopyTo(p.Settings, deepCopy: true);
			}

			var size = new Extent(-1, -1, stickerPageSize.Width, stickerPageSize.Height);
			SetStickerBounds(p.Sticker, size);
		}

		RefreshPreview().HandleFaulted();
	}

	// Wraps the given fields without cloning, so the view models edit those field objects
	// directly, numbered 1 to n.
	private void SetFields(IReadOnlyList<ExhibitLabelField> fields)
	{
		Fields.SetItems(fields
			.Select((f, i) => new ExhibitLabelFieldViewModel(f, this)
			{ LabelNumber = (i + 1) })
			.ToReadOnly());
	}

	// Copies the settings into the sticker, then scales the corner radius and stroke by scale;
	// radius 4 and stroke 1 at scale 2 become 8 and 2. Label positions are updated only when the
	// sticker has a style, and change notifications are suspended for the whole scope.
	private void SetStickerSettings(ExhibitSticker sticker, ExhibitStickerSettings settings, float scale)
	{
		using (sticker.BeginNotifySuspensionScope())
		{
			settings.CopyTo(sticker, deepCopy: true);
			var style = sticker.Style;
			if (style != null)
			{
				if (sticker.Shape is Rectangle rectangle)
				{
					rectangle.CornerRadius = settings.RoundedCornerRadius * scale;
				}

				if (style.Stroke != null)
				{
					style.Stroke.Thickness = settings.StrokeThickness * scale;
				}

				sticker.UpdateLabelPositions(StamperPreviewModel.CanvasContext.MediaProvider);
			}
		}
	}

	private void SetScaleFactorInternal(float value, ExhibitSticker? except = null)
	{
		// For example, a scale of 0.05 becomes 0.1 and a scale of 6 becomes 4.
		value = value.Constrain(0.1f, 4.0f);
		// Relative growth against the previous factor: moving from 1 to 1.5 gives 1.5. A
		// non-finite ratio stops the change.
		float delta = value / _scaleFactor;
		if (delta.IsNanOrInfinity())
		{
			return;
		}

		if (!Notifier.SetProperty(ref _scaleFactor, value))
		{
			return;
		}

		if (TryGetSelectedCustomTemplate(out var customTemplateSettings))
		{
			customTemplateSettings!.Scale = new Vector(value, value);
		}

		var preview = PreviewPlacement;
		if (preview != null)
		{
			// except skips the sticker whose own shape change started this call, since it already
			// has the new size.
			if (!ReferenceEquals(preview.Sticker, except))
			{
				preview.Settings.Scale = new Vector(value);
				// Grows the current shape by delta rather than recomputing it from the settings
				// size.
				SetStickerSize(preview.Sticker, preview.Sticker.Shape.Size, scale: delta);
				SetStickerSettings(preview.Sticker, preview.Settings, value);
			}
		}

		OnScaleChanged(except);
		RefreshPreviewThrottled();
		OnPropertyChanged(nameof(ScaleFactor));
	}

	// Keeps the sticker's X and Y and sets width and height to the size times scale. Sizes whose
	// larger side exceeds 792 are ignored.
	private static void SetStickerSize(
		ExhibitSticker sticker,
		Size size,
		float scale)
	{
		if (size.LargestDimension > 792f)
		{
			return;
		}

		var extent = new Extent(
			sticker.Shape.Bounds.X,
			sticker.Shape.Bounds.Y,
			size.Width * scale,
			size.Height * scale);
		SetStickerBounds(sticker, extent);
	}

	private static void SetStickerBounds(ExhibitSticker sticker, Extent extent)
	{
		// Only rectangle shapes can be resized; others are left as they are.
		if (sticker.Shape is not Rectangle rectangle)
		{
			return;
		}

		rectangle.SetPoints(extent.ToPoints());
	}

	private static bool HasValidPosition(ExhibitSticker s)
	{
		// A negative X or Y marks a sticker with no position yet; the drop handlers set (-1, -1)
		// for that purpose.
		return s.Shape.Bounds.X >= 0 && s.Shape.Bounds.Y >= 0;
	}

	// Positions the sticker from its settings only when it has no position yet, so an existing
	// position is never moved.
	private static void EnsureStickerPosition(
		ExhibitSticker s,
		ExhibitStickerSettings settings,
		Extent parentBounds)
	{
		if (HasValidPosition(s))
		{
			return;
		}

		s.SetPosition(settings.Offset, settings.ReferencePoint, parentBounds);
	}

	// The setter has already updated the preview; with apply-to-all set, each other placement gets
	// the color and is restyled at its own scale.
	public void OnSelectedColorChanged()
	{
		var preview = PreviewPlacement;
		if (preview == null)
		{
			return;
		}

		if (IsSelectedColorApplyToAll)
		{
			foreach (var p in Placements.Where(i => i != preview))
			{
				p.Settings.FillColor = SelectedColor;
				SetStickerSettings(p.Sticker, p.Settings, p.Settings.Scale.LargestDimension);
			}
		}
	}

	// The same pattern as OnSelectedColorChanged, for stroke thickness.
	public void OnStrokeThicknessChanged()
	{
		var preview = PreviewPlacement;
		if (preview == null)
		{
			return;
		}

		if (IsStrokeThicknessApplyToAll)
		{
			foreach (var p in Placements.Where(i => i != preview))
			{
				p.Settings.StrokeThickness = StrokeThickness;
				SetStickerSettings(p.Sticker, p.Settings, p.Settings.Scale.LargestDimension);
			}
		}
	}

	// The same pattern as OnSelectedColorChanged, with a uniform corner radius size.
	public void OnCornerRadiusChanged()
	{
		var preview = PreviewPlacement;
		if (preview == null)
		{
			return;
		}

		var cornerRadius = new Size(CornerRadius);
		if (IsCornerRadiusApplyToAll)
		{
			foreach (var p in Placements.Where(i => i != preview))
			{
				p.Settings.RoundedCornerRadius = cornerRadius;
				SetStickerSettings(p.Sticker, p.Settings, p.Settings.Scale.LargestDimension);
			}
		}
	}

	// With apply-to-all set, each other placement is resized relative to its own scale: one at
	// scale 2 moving to 1 gets delta 0.5, halving its shape.
	public void OnScaleChanged(ExhibitSticker? except = null)
	{
		var preview = PreviewPlacement;
		if (preview == null)
		{
			return;
		}

		float scale = ScaleFactor;
		if (IsScaleApplyToAll)
		{
			foreach (var p in Placements.Where(i => i != preview))
			{
				if (!ReferenceEquals(p.Sticker, except))
				{
					var s = p.Settings.Scale;
					var delta = scale / s.LargestDimension;
					p.Settings.Scale = new Vector(scale);
					SetStickerSize(p.Sticker, p.Sticker.Shape.Size, scale: delta);
				}
			}
		}
	}

	// With apply-to-all, every placement shares the preview's field objects; otherwise each
	// placement, the preview included, gets its own clones. The field view models are then rebuilt
	// over the preview's list.
	public void OnAreFieldsApplyToAllChanged()
	{
		var preview = PreviewPlacement;
		if (preview == null)
		{
			return;
		}

		if (AreFieldsApplyToAll)
		{
			foreach (var p in Placements)
			{
				p.Settings.Fields.SetItems(preview.Settings.Fields.ReadOnly);
			}
		}
		else
		{
			foreach (var v in Placements)
			{
				v.Settings.Fields.SetItems(preview.Settings.Fields.ReadOnly!.SelectClonesToReadOnly());
			}
		}

		SetFields(preview.Settings.Fields);
	}

	private ExhibitStickerPlacement GetPlacement(
		Document doc,
		out int index)
	{
		// Matches by == on Document; Guard fails when no placement holds the document.
		var p = Placements.FirstOrDefault(i => i.Document == doc);
		Guard.IsNotNull(p);

		index = Placements.IndexOf(p);
		return p;
	}

	// The custom template counts as selected only when it is the same reference as
	// SelectedTemplate.
	private bool TryGetSelectedCustomTemplate(out ExhibitStickerSettings? customTemplateSettings)
	{
		var custom = CustomTemplate;
		var selected = SelectedTemplate;
		if (custom == null ||
			!ReferenceEquals(custom, selected))
		{
			customTemplateSettings = null;
			return false;
		}

		customTemplateSettings = custom.Value;
		return true;
	}

	// Ignores repeated notifications with the same bounds. The new scale is the shape height over
	// the unscaled settings height, clamped to 0.1–4: a settings height of 100 and a shape height
	// of 150 give 1.5. The stroke and corner radius are restyled, and the scale is then propagated
	// with this sticker excluded so it is not resized again.
	private void Sticker_ShapeChanged(object? sender, EventArgs e)
	{
		var preview = PreviewPlacement;
		if (preview == null)
		{
			return;
		}

		if (preview.Sticker.Shape.Bounds.IsEquivalent(_lastShapeBounds))
		{
			return;
		}

		_lastShapeBounds = preview.Sticker.Shape.Bounds;
		float unscaledHeight = preview.Settings.Size.Height;
		float scale = (preview.Sticker.Shape.Height / unscaledHeight)
			.Constrain(0.1f, 4.0f);
		preview.Settings.Scale = new Vector(scale);
		using (preview.Sticker.BeginNotifySuspensionScope())
		{
			var style = preview.Sticker.Style;
			if (style != null)
			{
				if (preview.Sticker.Shape is Rectangle rectangle)
				{
					rectangle.CornerRadius = preview.Settings.RoundedCornerRadius * scale;
				}

				if (style.Stroke != null)
				{
					style.Stroke.Thickness = preview.Settings.StrokeThickness * scale;
				}
			}
		}

		SetScaleFactorInternal(scale, preview.Sticker);
	}

	// The callback runs only when the value changes, while both notifications are raised every
	// time.
	private void SetSelectedTemplateInternal(
		Option<ExhibitStickerSettings>? value,
		bool invokeCallback)
	{
		if (Notifier.SetProperty(ref _selectedTemplate, value))
		{
			if (invokeCallback)
			{
				OnSelectedTemplateChanged();
			}
		}

		OnPropertyChanged(nameof(CanTemplateBeModified));
		OnPropertyChanged(nameof(SelectedTemplate));
	}

	// False only while the custom template is selected.
	public bool CanTemplateBeModified => !TryGetSelectedCustomTemplate(out _);

	public string CaseName => CaseContext.CaseName;

	public Size StickerThumbnailSize
	{
		get => _stickerThumbnailSize;
		set => Notifier.SetProperty(ref _stickerThumbnailSize, value);
	}

	public Size StickerDragThumbnailSize
	{
		get => _stickerDragThumbnailSize;
		set => Notifier.SetProperty(ref _stickerDragThumbnailSize, value);
	}

	public Options<ExhibitStickerSettings> Templates { get; } = [];

	public Option<ExhibitStickerSettings>? SelectedTemplate
	{
		get => _selectedTemplate;
		set
		{
			SetSelectedTemplateInternal(value, invokeCallback: true);
		}
	}

	public Option<ExhibitStickerSettings> CustomTemplate { get; }

	public ExhibitStickerSettings CustomTemplateSettings => CustomTemplate.Value;

	public ExhibitStickerPlacement? PreviewPlacement
	{
		get => _previewPlacement;
		set => Notifier.SetProperty(ref _previewPlacement, value);
	}

	public int PreviewPageNumber
	{
		get => _previewPageNumber;
		set
		{
			// For example, with three pages a value of 5 becomes 3.
			value = value.Constrain(1, PreviewPageCount);
			if (!Notifier.SetProperty(ref _previewPageNumber, value))
			{
				return;
			}

			RefreshPreviewThrottled();
			OnPropertyChanged(nameof(HasPreviousPreviewPage));
			OnPropertyChanged(nameof(HasNextPreviewPage));
			OnPropertyChanged(nameof(PreviewPageNumber));
		}
	}

	public int PreviewPageCount
	{
		get => _previewPageCount;
		set
		{
			if (!Notifier.SetProperty(ref _previewPageCount, value))
			{
				return;
			}

			OnPropertyChanged(nameof(HasPreviousPreviewPage));
			OnPropertyChanged(nameof(HasNextPreviewPage));
			OnPropertyChanged(nameof(HasPages));
			OnPropertyChanged(nameof(PreviewPageCount));
		}
	}

	public bool HasPreviousPreviewPage => PreviewPageNumber > 1;

	public bool HasNextPreviewPage => PreviewPageNumber < PreviewPageCount;

	public bool HasPages => PreviewPageCount > 0;

	public bool IsPreviewLoaded
	{
		get => _isPreviewLoaded;
		set => Notifier.SetProperty(ref _isPreviewLoaded, value);
	}

	public bool IsPreviewInitialized
	{
		get => _isPreviewInitialized;
		set => Notifier.SetProperty(ref _isPreviewInitialized, value);
	}

	public bool CreateBackup
	{
		get => _createBackup;
		set => Notifier.SetProperty(ref _createBackup, value);
	}

	// Setting it goes through SetScaleFactorInternal, which clamps the value and rescales the
	// preview sticker.
	public float ScaleFactor
	{
		get => _scaleFactor;
		set
		{
			SetScaleFactorInternal(value);
		}
	}

	// The value goes to the custom template when selected, then to the preview settings, sticker
	// and thumbnail, then to the other placements when apply-to-all is set.
	public OblaRo.Drawing.Color SelectedColor
	{
		get => _selectedColor;
		set
		{
			if (!Notifier.SetProperty(ref _selectedColor, value))
			{
				return;
			}

			if (TryGetSelectedCustomTemplate(out var customTemplateSettings))
			{
				customTemplateSettings!.FillColor = value;
			}

			var preview = PreviewPlacement;
			if (preview != null)
			{
				preview.Settings.FillColor = value;
				SetStickerSettings(preview.Sticker, preview.Settings, ScaleFactor);
				SetStickerSettings(StickerThumbnail, preview.Settings, scale: 1.0f);
			}

			OnSelectedColorChanged();
			RefreshPreviewThrottled();
			OnPropertyChanged(nameof(SelectedColor));
		}
	}

	// Follows the same order as SelectedColor, also throttling a thumbnail refresh.
	public float StrokeThickness
	{
		get => _strokeThickness;
		set
		{
			if (!Notifier.SetProperty(ref _strokeThickness, value))
			{
				return;
			}

			if (TryGetSelectedCustomTemplate(out var customTemplateSettings))
			{
				customTemplateSettings!.StrokeThickness = value;
			}

			var preview = PreviewPlacement;
			if (preview != null)
			{
				preview.Settings.StrokeThickness = value;
				SetStickerSettings(preview.Sticker, preview.Settings, ScaleFactor);
				SetStickerSettings(StickerThumbnail, preview.Settings, scale: 1.0f);
			}

			OnStrokeThicknessChanged();
			RefreshThumbnailThrottled();
			RefreshPreviewThrottled();
			OnPropertyChanged(nameof(StrokeThickness));
		}
	}

	// The radius is stored as a uniform Size; otherwise it follows the same order as
	// StrokeThickness.
	public float CornerRadius
	{
		get => _cornerRadius;
		set
		{
			if (!Notifier.SetProperty(ref _cornerRadius, value))
			{
				return;
			}

			var corner = new Size(value);
			if (TryGetSelectedCustomTemplate(out var customTemplateSettings))
			{
				customTemplateSettings!.RoundedCornerRadius = corner;
			}

			var preview = PreviewPlacement;
			if (preview != null)
			{
				preview.Settings.RoundedCornerRadius = corner;
				SetStickerSettings(preview.Sticker, preview.Settings, ScaleFactor);
				SetStickerSettings(StickerThumbnail, preview.Settings, scale: 1);
			}

			OnCornerRadiusChanged();
			RefreshThumbnailThrottled();
			RefreshPreviewThrottled();
			OnPropertyChanged(nameof(CornerRadius));
		}
	}

	// Turning a flag on runs its handler at once, so the current value is applied to the other
	// placements.
	public bool AreFieldsApplyToAll
	{
		get => _areFieldsApplyToAll;
		set
		{
			if (!Notifier.SetProperty(ref _areFieldsApplyToAll, value))
			{
				return;
			}

			OnAreFieldsApplyToAllChanged();
			OnPropertyChanged(nameof(AreFieldsApplyToAll));
		}
	}

	public bool IsCornerRadiusApplyToAll
	{
		get => _isCornerRadiusApplyToAll;
		set
		{
			if (!Notifier.SetProperty(ref _isCornerRadiusApplyToAll, value))
			{
				return;
			}

			OnCornerRadiusChanged();
			OnPropertyChanged(nameof(IsCornerRadiusApplyToAll));
		}
	}

	public bool IsStrokeThicknessApplyToAll
	{
		get => _isStrokeThicknessApplyToAll;
		set
		{
			if (!Notifier.SetProperty(ref _isStrokeThicknessApplyToAll, value))
			{
				return;
			}

			OnStrokeThicknessChanged();
			OnPropertyChanged(nameof(IsStrokeThicknessApplyToAll));
		}
	}

	public bool IsScaleApplyToAll
	{
		get => _isScaleApplyToAll;
		set
		{
			if (!Notifier.SetProperty(ref _isScaleApplyToAll, value))
			{
				return;
			}

			OnScaleChanged();
			OnPropertyChanged(nameof(IsScaleApplyToAll));
		}
	}

	public bool IsSelectedColorApplyToAll
	{
		get => _isSelectedColorApplyToAll;
		set
		{
			if (!Notifier.SetProperty(ref _isSelectedColorApplyToAll, value))
			{
				return;
			}

			OnSelectedColorChanged();
			OnPropertyChanged(nameof(IsSelectedColorApplyToAll));
		}
	}

	public bool CanMoveSelectedUp
	{
		get
		{
			var selected = SelectedField;
			if (selected == null)
			{
				return false;
			}

			if (Fields.IndexOf(selected) > 0)
			{
				return true;
			}

			return false;
		}
	}

	public bool CanMoveSelectedDown
	{
		get
		{
			var selected = SelectedField;
			if (selected == null)
			{
				return false;
			}

			var index = Fields.IndexOf(selected);
			var maxIndex = Fields.Count - 1;
			if (index < maxIndex)
			{
				return true;
			}

			return false;
		}
	}

	// Page n of the preview shows the placement at index n - 1.
	public List<ExhibitStickerPlacement> Placements { get; } = [];

	public bool CanDeleteAllStickers
	{
		get => _canDeleteAllStickers;
		set
		{
			if (!Notifier.SetProperty(ref _canDeleteAllStickers, value))
			{
				return;
			}

			OnPropertyChanged(nameof(CanDeleteAllStickers));
		}
	}

	public bool CanRemoveSelected => SelectedField != null;

	public ExhibitLabelFieldViewModel? SelectedField
	{
		get => _selectedField;
		set
		{
			if (Notifier.SetProperty(ref _selectedField, value))
			{
				OnPropertyChanged(nameof(CanMoveSelectedUp));
				OnPropertyChanged(nameof(CanMoveSelectedDown));
				OnPropertyChanged(nameof(CanRemoveSelected));
			}
		}
	}

	public IImageStamperPreviewViewModel StamperPreviewModel { get; }

	public bool RemovePdfAnnotations
	{
		get => _removePdfAnnotations;
		set
		{
			if (!Notifier.SetProperty(ref _removePdfAnnotations, value))
			{
				return;
			}

			// Clearing the preview placement forces the page to be shown again with
			// the new suppression setting.
			PreviewPlacement = null;
			RefreshPreview().HandleFaulted();
			OnPropertyChanged(nameof(RemovePdfAnnotations));
		}
	}

	// Edited copy of the preview placement's label fields, written back by OnFieldsChanged.
	public ObservableList<ExhibitLabelFieldViewModel> Fields { get; } = [];

	// Starts at 1 so the first ratio in SetScaleFactorInternal is finite.
	private float _scaleFactor = 1.0f;
	private OblaRo.Drawing.Color _selectedColor;
	private Option<ExhibitStickerSettings>? _selectedTemplate;
	private int _previewPageCount;
	private int _previewPageNumber;
	private bool _isPreviewLoaded;
	private bool _isPreviewInitialized;
	private bool _removePdfAnnotations;
	private float _strokeThickness;
	private float _cornerRadius;
	private ExhibitLabelFieldViewModel? _selectedField;
	private Size _stickerThumbnailSize;
	private Size _stickerDragThumbnailSize;
	private ExhibitStickerPlacement? _previewPlacement;
	private bool _isSelectedColorApplyToAll;
	private bool _isScaleApplyToAll;
	private bool _isStrokeThicknessApplyToAll;
	private bool _isCornerRadiusApplyToAll;
	private bool _areFieldsApplyToAll;
	private bool _canDeleteAllStickers;
	private bool _createBackup;
	// Last bounds handled by Sticker_ShapeChanged, used to skip duplicate notifications.
	private Extent _lastShapeBounds;
}
