/*
 * Builds a new PDF document from selected documents, pages and treatments, registers it as case
 * media, then names the document and its pages. When the user chooses to, treatments are copied
 * onto the new pages as annotation records. Execution loads the selected parents' descendants,
 * proposes a free ID taken from the first record, and shows a dialog whose two flags decide the
 * fate of treatments: they are rendered as extra pages, copied as records, or dropped. AddPage and
 * AddTreatment build an ordered list of page sources plus a map from list index to treatments.
 * That index later selects the matching child of the registered document, so the list order must
 * follow the PDF's page order.
 */
using OblaRo.IO;
using OblaRo.ViewModels;

namespace OblaRo.Commands;

/// <summary>
/// Adds nothing to RecordCommandParameter. It exists so the command can be typed by
/// ICreateDocumentCommandParameter.
/// </summary>
public class CreateDocumentCommandParameter : RecordCommandParameter, ICreateDocumentCommandParameter
{
}

[ServiceRegistration(CreationPolicy.Singleton, typeof(ICreateDocumentCommand))]
public class CreateDocumentCommand : RecordCommandBase<ICreateDocumentCommandParameter>, ICreateDocumentCommand
{
	/// <summary>
	/// Invoked once per execution with the current case, so each run gets its own dialog view
	/// model.
	/// </summary>
	private readonly Func<ICaseContext, ICreateDocumentViewModel> _createDocumentModelFactory;
	/// <summary>
	/// Invoked once per execution. The writer it returns is disposed asynchronously in the finally
	/// block, even when no pages are produced.
	/// </summary>
	private readonly Func<IImageWriter> _imageWriterFactory;

	public CreateDocumentCommand(
		Func<ICaseContext, ICreateDocumentViewModel> createDocumentModelFactory,
		IMediaProvider mediaProvider,
		IPdfToolkit pdfToolkit,
		Func<IImageWriter> imageWriter,
		ICommandContext commandContext)
		: base(commandContext)
	{
		MediaProvider = mediaProvider;
		DisplayName = "Create Document";
		_createDocumentModelFactory = createDocumentModelFactory;
		_imageWriterFactory = imageWriter;
		IsLongRunning = true;
		PdfToolkit = pdfToolkit;
	}

	protected override bool CanExecuteOverride(ICreateDocumentCommandParameter parameter, ICaseContext caseContext)
	{
		// This is true when no explicit record list is supplied, either because the parameter is
		// null or because its Records is null. It is passed as the third argument to GetRecords.
		var expectedType = parameter?.Records is null;
		if (GetRecords(parameter, false, expectedType).Count == 0)
		{
			return false;
		}

		return base.CanExecuteOverride(parameter, caseContext);
	}

	protected override async Task<CommandResult> ExecuteOverride(ICreateDocumentCommandParameter parameter, ICaseContext caseContext, IExecutionStatus status)
	{
		var records = GetRecords<IMediaRecord>(parameter, true, true);
		if (records.Count == 0)
		{
			// An empty selection cancels before any repository or dialog work.
			return CommandResult.Cancelled;
		}

		var defaultId = records[0].MediaId.Id;
		var defaultName = records[0].Name;

		IReadOnlyArray<IParentRecord> ancestors;
		using (var repo = await caseContext.Repository.OpenRead(default))
		{
			// Only documents and pages are parents. Their descendants are loaded so that the later
			// loops over Children see the pages and treatments.
			ancestors = records.Where(r => r.IsOfAnyType<Document, Page>()).ToReadOnly<IParentRecord>();
			await repo.LoadDescendants(ancestors, false, status.CancellationToken);

			// The first record's ID is only a seed. For example, if that ID is already taken, the
			// value shown in the dialog is whatever GetFirstAvailableId returns instead.
			defaultId = await BarcodeHelper.GetFirstAvailableId(defaultId, repo, true);
		}

		var vm = _createDocumentModelFactory.Invoke(caseContext);
		vm.Records = records.ToReadOnly();

		vm.NewDocumentID = defaultId;
		vm.NewDocumentName = defaultName;

		// Any result other than Yes cancels before any file is written.
		if (await vm.ShowDialog() != DialogResult.Yes)
		{
			return CommandResult.Cancelled;
		}

		var newPdfID = vm.NewDocumentID;

		var newPdfPages = new List<IEditablePdfPage>();

		var documentsPath = caseContext.CasePaths.DocumentsFolder;
		// The PDF is named after the chosen ID in the case Documents folder. If that path is
		// taken, GetFirstAvailableFilePath supplies another path.
		var newPdfPath = Path.Combine(documentsPath, $"{newPdfID}.pdf");
		newPdfPath = CommandContext.FileManager.GetFirstAvailableFilePath(newPdfPath);
		// Keys are indexes into recordsForPages, which equal page positions in the new PDF when
		// treatments are kept as records.
		var treatmentByAddedByPageIndex = new Dictionary<int, List<Treatment>>();

		var recordsForPages = new List<IMediaRecord>();

		foreach (var selection in records)
		{
			if (selection is Document document)
			{
				foreach (var page in document.Children)
				{
					// The page is added before AddPage is called, so that its treatments find it
					// through IndexOf and do not append their parent a second time.
					recordsForPages.Add(page);
					AddPage(page, vm.AreTreatmentsNewPages, vm.AreTreatmentsNewRecords, recordsForPages, treatmentByAddedByPageIndex);
				}
			}
			else if (selection is Page page)
			{
				recordsForPages.Add(page);
				AddPage(page, vm.AreTreatmentsNewPages, vm.AreTreatmentsNewRecords, recordsForPages, treatmentByAddedByPageIndex);
			}
			else if (selection is Treatment t)
			{
				// When AreTreatmentsNewPages is set, it takes precedence over
				// AreTreatmentsNewRecords. With neither flag set, a selected treatment is dropped.
				if (vm.AreTreatmentsNewPages)
				{
					recordsForPages.Add(t);
				}
				else
				{
					if (vm.AreTreatmentsNewRecords)
					{
						AddTreatment(t, recordsForPages, treatmentByAddedByPageIndex);
					}
				}
			}
		}

		using (var temp = new TempFolder(CommandContext.FileManager))
		{
			var iw = _imageWriterFactory();

			try
			{
				foreach (var record in recordsForPages)
				{
					// Every page becomes a PDF page, including parent pages that AddTreatment
					// appended. This keeps the map's indexes aligned with the new document's
					// pages.
					if (record is Page page)
					{
						newPdfPages.Add(GetEditablePdfPage(page, temp, status));
					}
					else if (record is Treatment treatment)
					{
						if (vm.AreTreatmentsNewPages)
						{
							newPdfPages.Add(await GetEditablePdfPage(treatment, temp, iw, status));
						}
					}
				}

				if (newPdfPages.Count == 0)
				{
					// The finally block still disposes the image writer on this early return.
					return CommandResult.Cancelled;
				}

				// Progress is split into 0.33 for creating the PDF, 0.33 for preparation and 0.34
				// for registration, which together make 1.0.
				PdfToolkit.CreatePdf(newPdfPages, newPdfPath, status.ToRange(0.33f));
			}
			finally
			{
				if (iw != null)
				{
					await iw.DisposeAsync();
				}
			}
		}

		var regs = caseContext.MediaRegistrar.CreateRegistrations(newPdfPath.AsReadOnlyArrayOf(), token: status.CancellationToken);
		var hasReg = regs.Count == 1;
		// Exactly one registration is expected for the single new file. The Guard check stops
		// execution otherwise.
		Guard.IsTrue(hasReg);
		// The user's ID is forced onto the registration and the name is cleared. The name is
		// applied afterwards through CreateDocumentNaming.
		regs[0].L1Media.Id = newPdfID;
		regs[0].L1Media.Name = string.Empty;
		regs[0].ConflictResolutionMethod = MediaRegistrationConflictResolutionMethod.AddAndAutoUpdateId;

		caseContext.MediaRegistrar.PrepareRegistration(regs[0], status.ToRange(0.33f));

		var registered = await caseContext.MediaRegistrar.RegisterMedia(regs, status.ToRange(0.34f));

		var docs = registered.ToReadOnly<Document>();
		var hasDoc = docs.Count == 1;
		Guard.IsTrue(hasDoc);

		using (var repo = await caseContext.Repository.OpenReadWrite(default))
		{
			foreach (var doc in docs)
			{
				await doc.LoadChildren(repo);

				// Page names are derived from the same ordered source list that produced the PDF
				// pages.
				var pageNames = CreateDocumentNaming.GetPageNames(recordsForPages);
				var updated = CreateDocumentNaming.Apply(doc, vm.NewDocumentName, pageNames);

				await repo.Update(updated);
			}

			await repo.CommitChanges();
		}

		if (vm.AreTreatmentsNewRecords)
		{
			// A second read-write session runs after the first commit. The children are reloaded
			// so that the page indexes refer to the registered pages.
			using (var repo = await caseContext.Repository.OpenReadWrite(default))
			{
				await docs[0].LoadChildren(repo);

				foreach (var (pageIndex, treatments) in treatmentByAddedByPageIndex)
				{
					var destinationPage = docs[0].Children[pageIndex];
					foreach (var treatment in treatments)
					{
						// Passing ChildCount as the position places each copied treatment after
						// the destination page's existing children.
						await caseContext.MediaRegistrar.CopyAnnotationRecord(treatment, destinationPage, destinationPage.ChildCount, repo);
					}
				}

				await repo.CommitChanges();
			}
		}

		status.PercentComplete = 1;

		return CommandResult.Completed;
	}

	/// <summary>
	/// AddPage applies the same precedence as the treatment branch: new pages first, then new
	/// records, otherwise the page's treatments are ignored.
	/// </summary>
	protected static void AddPage(Page p, bool areTreatmentsNewPages, bool areTreatmentsNewRecords, List<IMediaRecord> recordsForPages, Dictionary<int, List<Treatment>> treatmentByAddedByPageIndex)
	{
		if (areTreatmentsNewPages)
		{
			recordsForPages.AddRange(p.Children);
		}
		else
		{
			if (areTreatmentsNewRecords)
			{
				foreach (var treatment in p.Children)
				{
					AddTreatment(treatment, recordsForPages, treatmentByAddedByPageIndex);
				}
			}
		}
	}

	/// <summary>
	/// Finds the index of the treatment's parent page, appending the page if it is absent. For
	/// example, if treatment T of an unselected page P arrives with an empty list, P is appended at
	/// index 0 and the map becomes {0: [T]}.
	/// </summary>
	protected static void AddTreatment(Treatment t, List<IMediaRecord> recordsForPages, Dictionary<int, List<Treatment>> treatmentByAddedByPageIndex)
	{
		var index = recordsForPages.IndexOf(t.Parent!);
		if (index == -1)
		{
			recordsForPages.Add(t.Parent!);
			index = recordsForPages.Count - 1;
		}

		if (!treatmentByAddedByPageIndex.TryGetValue(index, out var treatments))
		{
			treatments = new List<Treatment>();
			treatmentByAddedByPageIndex.Add(index, treatments);
		}

		treatments.Add(t);
	}

	/// <summary>
	/// For a PDF parent, the page is taken from the original file using BarcodeId as the page
	/// index. For an image parent, the image is converted into a temporary one-page PDF and its
	/// page 1 is returned. A page without a parent throws.
	/// </summary>
	protected IEditablePdfPage GetEditablePdfPage(Page p, TempFolder temp, IExecutionStatus status)
	{
		var doc = p.Parent;
		if (doc is null)
		{
			throw new InvalidOperationException();
		}

		if (doc.IsPdf)
		{
			var path = doc.GetAbsoluteFilePath();
			var pageIndex = p.BarcodeId;

			return MediaProvider.GetEditablePdfPage(path, pageIndex);
		}

		var imagePath = p.GetAbsoluteFilePath();
		var pdfPath = temp.GetFirstAvailableFilePath("xpage.PDF");

		PdfToolkit.CreatePdf([imagePath], pdfPath, pageSize: null, status: status);
		var isPdf = CommandContext.FileManager.IsPdfPath(pdfPath);
		Guard.IsTrue(isPdf);

		return MediaProvider.GetEditablePdfDocument(pdfPath).GetPage(1);
	}

	/// <summary>
	/// Renders the treatment to a PNG using defaults, with no labels, a black background, an empty
	/// aspect and a scale of 2.5. It then wraps the image in a one-page temporary PDF and returns
	/// page 1.
	/// </summary>
	protected async Task<IEditablePdfPage> GetEditablePdfPage(Treatment t, TempFolder temp, IImageWriter imageWriter, IExecutionStatus status)
	{
		var imagePath = temp.GetFirstAvailableFilePath("xtreat.PNG");
		var pdfPath = temp.GetFirstAvailableFilePath("xtreat.PDF");

		var settings = new ImageWriterSettings();
		settings.SetDefaults();
		settings.Labels = ReadOnlyArray<LabelField>.Empty;
		settings.BackgroundColor = Drawing.Colors.Black;
		settings.Aspect = Aspect.Empty;
		settings.Scale = 2.5f;

		await imageWriter.Write(t, imagePath, settings, status);

		var imagePaths = new List<string> { imagePath };
		PdfToolkit.CreatePdf(imagePaths, pdfPath, pageSize: null, status: status);
		var isPdf = CommandContext.FileManager.IsPdfPath(pdfPath);
		Guard.IsTrue(isPdf);

		return MediaProvider.GetEditablePdfDocument(pdfPath).GetPage(1);
	}

	/// <summary>
	/// PdfToolkit has a protected setter, while MediaProvider is fixed at construction.
	/// </summary>
	protected IPdfToolkit PdfToolkit { get; set; }
	protected IMediaProvider MediaProvider { get; }
}
